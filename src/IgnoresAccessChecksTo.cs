/*
 * Declares the attribute used just above, naming assembly_valheim. The runtime reads it to skip
 * access checks on that assembly's non-public members.
 */
using System.Runtime.CompilerServices;

[assembly: IgnoresAccessChecksTo("assembly_valheim")]
namespace System.Runtime.CompilerServices {
    using System;
    /// <summary>
    /// AllowMultiple lets several assemblies be named with separate attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// Keeps nothing; only the argument stored in the assembly metadata matters.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
