// Blank placeholder of the SpellSmoke shader: no art is shipped, the stand-in draws nothing.
