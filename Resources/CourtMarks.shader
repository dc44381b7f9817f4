// Blank placeholder of the CourtMarks shader: no art is shipped, the stand-in draws nothing.
