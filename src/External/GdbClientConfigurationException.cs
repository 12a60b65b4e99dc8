/*
 * Message-only exception, caught separately by the launcher, which prints its message before a gdb
 * client error.
 */
using System;
using System.Net.Sockets;


using Microsoft.VisualStudio.VCProjectEngine;

namespace ApkLauncher.External
{
    class GdbClientConfigurationException : Exception
    {
        public GdbClientConfigurationException(string message) : base(message)
        {
        }
    };
}
