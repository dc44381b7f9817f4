// Blank placeholder of the FinaleInlay shader: no art is shipped, the stand-in draws nothing.
