// Blank placeholder of the KeepMagma shader: no art is shipped, the stand-in draws nothing.
