// Blank placeholder of the Sanctum shader: no art is shipped, the stand-in draws nothing.
