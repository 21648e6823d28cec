// Stand-in for LuaInterface (not served): its type names handed on to NLua, which has every member the
// configurator calls. Linked into Eldelin.Wpf/Eldelin.Wpf.csproj; the namespace is there for the using lines.
global using Lua = NLua.Lua;
global using LuaTable = NLua.LuaTable;
global using LuaFunction = NLua.LuaFunction;

namespace LuaInterface { }
