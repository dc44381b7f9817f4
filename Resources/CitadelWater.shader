// Blank placeholder of the CitadelWater shader: no art is shipped, the stand-in draws nothing.
