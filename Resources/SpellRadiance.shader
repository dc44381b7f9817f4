// Blank placeholder of the SpellRadiance shader: no art is shipped, the stand-in draws nothing.
