// Blank placeholder of the EnergyVeil shader: no art is shipped, the stand-in draws nothing.
