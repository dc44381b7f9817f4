// Blank placeholder of the CardFoil shader: no art is shipped, the stand-in draws nothing.
