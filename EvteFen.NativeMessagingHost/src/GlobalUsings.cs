// The host's files name the shared library's types (Tracer, ZalbevanMessageRequest, ServiceStrings ...) without a using.
global using Zalbevan;
