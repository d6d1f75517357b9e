// The project's global usings: files of 003 name String/Int32, file and collection types without their usings,
// and B's `Service.X` names (namespace EvteFen).
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading.Tasks;
global using Zalbevan;
global using Service = global::EvteFen;
