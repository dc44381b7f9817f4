// Blank placeholder of the SpellWindow shader: no art is shipped, the stand-in draws nothing.
