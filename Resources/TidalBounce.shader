// Blank placeholder of the TidalBounce shader: no art is shipped, the stand-in draws nothing.
