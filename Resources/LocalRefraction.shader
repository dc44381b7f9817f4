// Blank placeholder of the LocalRefraction shader: no art is shipped, the stand-in draws nothing.
