// Blank placeholder of the Hearth shader: no art is shipped, the stand-in draws nothing.
