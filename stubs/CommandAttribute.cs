// Replacement for Community.VisualStudio.Toolkit's command attribute, written for StartScreen's calls.
using System;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>
    /// Names the command id a command class handles. The command set is the GUID of the package
    /// that registers the command.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}
