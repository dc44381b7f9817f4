// Blank placeholder of the BreakingWave shader: no art is shipped, the stand-in draws nothing.
