// Blank placeholder of the DominionCrystal shader: no art is shipped, the stand-in draws nothing.
