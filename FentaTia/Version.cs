/*
 * Exposes the name of the assembly that contains this class, including its version, for display
 * through binding.
 */
using System;
using System.Reflection;

namespace FentaTia
{
    class Version
    {
        public AssemblyName AssemblyName
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName();
            }
        }
    }
}
