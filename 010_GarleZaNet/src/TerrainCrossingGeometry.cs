using GarleZa.Core;
using GarleZa.Core.Bodies;

namespace GarleZa.Net;
