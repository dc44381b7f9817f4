// Blank placeholder of the CourtInlay shader: no art is shipped, the stand-in draws nothing.
