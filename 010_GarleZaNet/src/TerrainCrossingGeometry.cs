using GarleZa.Content.TerrainConditioning;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Craft;

namespace GarleZa.Net;
