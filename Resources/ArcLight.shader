// Blank placeholder of the ArcLight shader: no art is shipped, the stand-in draws nothing.
