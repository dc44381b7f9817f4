// Blank placeholder of the TraitSilk shader: no art is shipped, the stand-in draws nothing.
