/*
 * Facts about this computer that the agent shows and sends when it registers.
 */
using System;

namespace BelreLix
{
    public static class SystemInfo
    {
        public static string GetComputerName() => Environment.MachineName;
    }
}
