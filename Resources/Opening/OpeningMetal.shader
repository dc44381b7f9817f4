// Blank placeholder of the OpeningMetal shader: no art is shipped, the stand-in draws nothing.
