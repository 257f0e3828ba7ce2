/*
 * Plain data holders. DumpCulprit carries a time, a code with its parameters, a driver file with
 * its company, version and date, and an Uncertain flag with Note and Via text. DriverFileInfo
 * holds a file's company, version and optional date.
 */
using System;

namespace PCSolver.Core.Parse
{
    public sealed class DumpCulprit
    {
        public DateTime AtUtc;
        public uint Code;
        public ulong[] Params;
        public string DriverFile;
        public string Company;
        public string Version;
        public string FileDate;
        public bool Uncertain;
        public string Note;
        public string Via;
    }

    public sealed class DriverFileInfo
    {
        public string Company;
        public string Version;
        public DateTime? FileDate;
    }
}
