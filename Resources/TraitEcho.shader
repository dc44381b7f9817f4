// Blank placeholder of the TraitEcho shader: no art is shipped, the stand-in draws nothing.
