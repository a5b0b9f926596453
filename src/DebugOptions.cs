/*
 * Bit flags that can be combined, e.g. WaitForKeyPressBeforeExit |
 * ShowCommandLineArgumentParserArgs gives 0x5.
 */
using System;
using log4net;
using Newtonsoft.Json;

namespace EvraRio
{
    [Flags]
    enum DebugOptions
    {
        None = 0x0,
        WaitForKeyPressBeforeExit = 0x1,
        LoadHardcodedArgs = 0x2,
        ShowCommandLineArgumentParserArgs = 0x4,
    }
}
