// Blank placeholder of the SpiritFlame shader: no art is shipped, the stand-in draws nothing.
