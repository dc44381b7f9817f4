// Blank placeholder of the UnitFoil shader: no art is shipped, the stand-in draws nothing; the game compares its name.
Shader "Valrerex/Unit Foil" { }
