// Blank placeholder of the CourtVapour shader: no art is shipped, the stand-in draws nothing.
