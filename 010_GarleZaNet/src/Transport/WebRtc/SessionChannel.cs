using System.Buffers;

namespace GarleZa.Net.Transport.WebRtc;
