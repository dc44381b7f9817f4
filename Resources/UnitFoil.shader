// Blank placeholder of the UnitFoil shader: no art is shipped, the stand-in draws nothing.
