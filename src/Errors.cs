using System;
using System.IO;

namespace AdminIN
{
    // An extracted engine script whose SHA-256 is not the one this program was built with.
    internal sealed class HashMismatchException : Exception
    {
        public readonly string Name, Expected, Actual;

        public HashMismatchException(string name, string expected, string actual)
            : base(Texts.HashMismatch + " (" + name + ")")
        { Name = name; Expected = expected; Actual = actual; }
    }

    // A level of the work folder that another handle holds without sharing.
    internal sealed class FolderBusyException : IOException
    {
        public FolderBusyException(string path)
            : base(Texts.FolderFailed(path, "it is in use")) { }
    }
}
