// Blank placeholder of the FlowingReflectedWater shader: no art is shipped, the stand-in draws nothing.
