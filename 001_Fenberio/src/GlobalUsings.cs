// TimeController (Fenberio.Core) is used by many files of other namespaces that don't import it.
global using Fenberio.Core;
