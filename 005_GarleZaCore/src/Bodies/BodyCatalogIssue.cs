/*
 * Pairs a problem message with the ids of the bodies it involves.
 */
using System.Collections.Generic;
namespace GarleZa.Core.Bodies;
public sealed record BodyCatalogIssue(string Message, IReadOnlyList<string> BodyIds);
