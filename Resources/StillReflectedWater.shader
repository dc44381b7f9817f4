// Blank placeholder of the StillReflectedWater shader: no art is shipped, the stand-in draws nothing.
