// Blank placeholder of the Opening/Goldsmith shader: no art is shipped, the stand-in draws nothing.
