using System;

namespace BelmeZa
{
    /// <summary>
    /// Marks a class as one of the framework's managers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AllalorManagerAttribute : Attribute
    {
    }
}
