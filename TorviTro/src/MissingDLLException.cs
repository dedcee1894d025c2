/*
 * Carries the names of missing DLLs. The constructor copies the sequence into a new list, so later
 * changes to the source do not reach it.
 */
using System;
using System.Collections.Generic;

namespace TorviTro
{
    class MissingDLLException : Exception
    {
        public List<string> MissingDllList { get; }
        public MissingDLLException(IEnumerable<string> missingDLLs) : base("Missing DLL")
        {
            MissingDllList = new List<string>(missingDLLs);
        }
    }
}
