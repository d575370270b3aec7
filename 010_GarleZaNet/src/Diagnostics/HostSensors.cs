using System.Buffers.Binary;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace GarleZa.Net.Diagnostics;
