using System;

namespace RenneRa
{
    /// <summary>
    /// Marks a type that ModuleLoader.LoadLibrary offers for register under this name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class Net45Module : Attribute
    {
        private readonly string m_name;

        public Net45Module(string a_name)
        {
            m_name = a_name;
        }

        public string getName()
        {
            return m_name;
        }
    }
}
