// Blank placeholder of the UnitIdle shader: no art is shipped, the stand-in draws nothing.
