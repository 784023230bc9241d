namespace BriviNia.Core.Models;

/// <summary>
/// Marks a type as a payload carried over the launcher's named pipe.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
public sealed class PipePayloadAttribute : System.Attribute;
