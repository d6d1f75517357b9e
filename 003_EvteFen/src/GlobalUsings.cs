// The project's global usings: files of 003 name String/Int32 and B's `Service.X` names (namespace EvteFen).
global using System;
global using Zalbevan;
global using Service = global::EvteFen;
