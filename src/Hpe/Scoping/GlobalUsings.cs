// Callers name the program stages both as `BssStages.Runnable` (importing only Google.Hpe.Scoping) and as
// `Runnable` (importing Google.Hpe.Scoping.BssStages), and the scope host both as the namespace
// Google.Hpe.Scoping.ScopeHost (where ProgramStageScope<T> lives) and as the class `ScopeHost`. A namespace and a
// type can't share one name, so these two aliases let both forms name the same thing.
global using BssStages = Google.Hpe.Scoping.BssStages;
global using ScopeHost = Google.Hpe.Scoping.ScopeHostBase;
