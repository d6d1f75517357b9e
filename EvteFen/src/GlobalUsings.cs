// The project's global usings: its files name String/Int32, file and collection types without their usings,
// and the root's `Service.X` names (namespace EvteFen).
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading.Tasks;
global using Zalbevan;
global using Service = global::EvteFen;
