/*
 * Prints the names of the top-level public types in an assembly loaded from a fixed path.
 */
using System;
using System.Reflection;
class Program{static void Main(){foreach(var t in Assembly.LoadFrom("/Users/zenvaren/.nuget/packages/azure.ai.projects.openai/2.0.0-beta.1/lib/netstandard2.0/Azure.AI.Projects.OpenAI.dll").GetTypes()){if(t.IsPublic)Console.WriteLine(t.FullName);}}}
