/*
 * Describes an atmosphere as ordered layers plus gas properties, and converts it to and from JSON.
 * The constructor checks ordering and ranges before copying the layers, so a profile never holds
 * rows that would break interpolation or the upper tail. Compile binds the profile to a body's
 * radius and gravity as an AtmosphereColumn. The codec writes pressure and density only for
 * tabulated profiles and restores them as zero for hydrostatic ones. Read reports failures to a
 * CodecErrors list instead of throwing.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Bodies;
/// <summary>
/// Pressure and density are used only by the tabulated model; hydrostatic layers leave them at
/// zero.
/// </summary>
public readonly record struct AtmosphereLayer(double AltitudeMetres,double TemperatureK,double PressurePa=0,double DensityKgPerM3=0,
double UpwardInfraredWPerM2=0,double DownwardInfraredWPerM2=0,double SolarTransmission=1);
public sealed class AtmosphereProfile
{public const int MaximumLayers=128;public const double GasConstant=8.31446261815324;
/// <summary>tabulated | hydrostatic</summary>
public string Model{get;private init;}=null!;
/// <summary>
/// These initializers match the constructor's defaults, and the constructor assigns every property.
/// </summary>
public IReadOnlyList<AtmosphereLayer> Layers{get;private init;}=null!;public double MolarMassKgPerMol{get;private init;}=0.02897;
public double ReferencePressurePa{get;private init;}=101_325;public double ThermalConductivityWPerMK{get;private init;}=.025;
public double DynamicViscosityPaS{get;private init;}=18e-6;public double SpecificHeatJPerKgK{get;private init;}=1005;public double ThermalAccommodation{get;private init;}=.9;

public AtmosphereProfile(string model,IReadOnlyList<AtmosphereLayer> layers,double molarMassKgPerMol=.02897,
double referencePressurePa=101_325,double thermalConductivityWPerMK=.025,double dynamicViscosityPaS=18e-6,
double specificHeatJPerKgK=1005,double thermalAccommodation=.9){
if(model is not ("tabulated" or "hydrostatic"))throw new ArgumentException("Atmosphere model must be tabulated or hydrostatic.");
// At least two layers are required because the column interpolates between pairs and reads the
// last two for the tail.
if(layers is null||layers.Count is<2 or>MaximumLayers)throw new ArgumentException($"Atmosphere profile needs 2 to {MaximumLayers} layers.");
Positive(molarMassKgPerMol,nameof(molarMassKgPerMol));Positive(referencePressurePa,nameof(referencePressurePa));
Positive(thermalConductivityWPerMK,nameof(thermalConductivityWPerMK));Positive(dynamicViscosityPaS,nameof(dynamicViscosityPaS));
Positive(specificHeatJPerKgK,nameof(specificHeatJPerKgK));Unit(thermalAccommodation,nameof(thermalAccommodation));
// Layers are copied into a private array before being exposed read-only, so later changes to the
// caller's list do not reach the profile.
var copied=new AtmosphereLayer[layers.Count];
for(int i=0;i<copied.Length;i++)
{AtmosphereLayer y=layers[i];if(!double.IsFinite(y.AltitudeMetres)||i>0&&y.AltitudeMetres<=copied[i-1].AltitudeMetres)
throw new ArgumentException($"Layer {i+1}: altitudes must be finite and strictly increasing.");
Positive(y.TemperatureK,$"Layer {i+1} temperature");NonNegative(y.UpwardInfraredWPerM2,$"Layer {i+1} upward infrared");
NonNegative(y.DownwardInfraredWPerM2,$"Layer {i+1} downward infrared");Unit(y.SolarTransmission,$"Layer {i+1} solar transmission");
if(model=="tabulated")
{Positive(y.PressurePa,$"Layer {i+1} pressure");Positive(y.DensityKgPerM3,$"Layer {i+1} density");
 // Strictly falling tabulated pressure keeps the logarithmic interpolation decreasing between
 // rows.
 if(i>0&&y.PressurePa>=copied[i-1].PressurePa)throw new ArgumentException($"Layer {i+1}: pressure must decrease with altitude.");}
// Decreasing final density keeps the logarithm in TailScaleHeight positive and makes the
// extrapolated tail decay.
copied[i]=y;}if(model=="tabulated"&&copied[^1].DensityKgPerM3>=copied[^2].DensityKgPerM3)
throw new ArgumentException("The final two layers must have decreasing density for the upper tail.");
Model=model;Layers=Array.AsReadOnly(copied);MolarMassKgPerMol=molarMassKgPerMol;ReferencePressurePa=referencePressurePa;
ThermalConductivityWPerMK=thermalConductivityWPerMK;DynamicViscosityPaS=dynamicViscosityPaS;
SpecificHeatJPerKgK=specificHeatJPerKgK;ThermalAccommodation=thermalAccommodation;}
/// <summary>
/// The column's constructor validates radius and gravity and throws ArgumentException when they are
/// invalid.
/// </summary>
public AtmosphereColumn Compile(double referenceRadiusMetres,double surfaceGravity)=>new(this,referenceRadiusMetres,surfaceGravity);
static void Positive(double value,string name){if(!double.IsFinite(value)||value<=0)throw new ArgumentException($"{name} must be finite and positive.");}
static void NonNegative(double value,string name){if(!double.IsFinite(value)||value<0)throw new ArgumentException($"{name} must be finite and non-negative.");}
static void Unit(double value,string name){if(!double.IsFinite(value)||value<0||value>1)throw new ArgumentException($"{name} must be between 0 and 1.");}}
public static class AtmosphereProfileCodec{
public static JsonObject ToJson(AtmosphereProfile profile){var rows=new JsonArray();
// Hydrostatic rows omit pressure and density, which Read then restores as zero.
foreach(AtmosphereLayer v in profile.Layers){var row=new JsonObject{["altitudeMetres"]=v.AltitudeMetres,["temperatureK"]=v.TemperatureK,["upwardInfraredWPerM2"]=v.UpwardInfraredWPerM2,["downwardInfraredWPerM2"]=v.DownwardInfraredWPerM2,["solarTransmission"]=v.SolarTransmission};if(profile.Model=="tabulated"){row["pressurePa"]=v.PressurePa;row["densityKgPerM3"]=v.DensityKgPerM3;}AotJson.Add(rows,row);}
return new JsonObject{["model"]=profile.Model,["molarMassKgPerMol"]=profile.MolarMassKgPerMol,["referencePressurePa"]=profile.ReferencePressurePa,
["thermalConductivityWPerMK"]=profile.ThermalConductivityWPerMK,["dynamicViscosityPaS"]=profile.DynamicViscosityPaS,
["specificHeatJPerKgK"]=profile.SpecificHeatJPerKgK,["thermalAccommodation"]=profile.ThermalAccommodation,["layers"]=rows};}
/// <summary>
/// On any ArgumentException, including one from the profile constructor, appends "path: message" to
/// errors and returns null. The caller can then continue with other input.
/// </summary>
public static AtmosphereProfile? Read(JsonNode node,string path,CodecErrors errors)
{try{if(node is not JsonObject o)throw new ArgumentException("must be an object");
// Any string passes here; values other than tabulated or hydrostatic are rejected later by the
// constructor and reported through the catch.
if(o["model"] is not JsonValue mv||!mv.TryGetValue<string>(out string? model))throw new ArgumentException("model must be tabulated or hydrostatic");
if(o["layers"] is not JsonArray rows||rows.Count<2||rows.Count>AtmosphereProfile.MaximumLayers)throw new ArgumentException($"layers must contain 2 to {AtmosphereProfile.MaximumLayers} rows");
var layers=new List<AtmosphereLayer>(rows.Count);
for(int i=0;i<rows.Count;i++){if(rows[i] is not JsonObject row)throw new ArgumentException($"layers[{i}] must be an object");
 // Missing pressure or density fall back to zero only for hydrostatic profiles; tabulated rows
 // must supply both.
 layers.Add(new AtmosphereLayer(Number(row,"altitudeMetres"),Number(row,"temperatureK"),Number(row,"pressurePa",model=="hydrostatic"?0:null),
     Number(row,"densityKgPerM3",model=="hydrostatic"?0:null),Number(row,"upwardInfraredWPerM2",0),Number(row,"downwardInfraredWPerM2",0),Number(row,"solarTransmission",1)));}
// These fallbacks match the constructor's defaults, so an omitted key yields the same profile as
// an omitted argument.
return new AtmosphereProfile(model,layers,Number(o,"molarMassKgPerMol",.02897),Number(o,"referencePressurePa",101_325),
Number(o,"thermalConductivityWPerMK",.025),Number(o,"dynamicViscosityPaS",18e-6),Number(o,"specificHeatJPerKgK",1005),Number(o,"thermalAccommodation",.9));}
catch(ArgumentException ex){errors.Add(path+": "+ex.Message);return null;}}
/// <summary>
/// The fallback applies only when the key is absent. A present key holding null or a value
/// TryReadDouble rejects throws, and so does a missing key without a fallback.
/// </summary>
static double Number(JsonObject obj,string key,double? fallback=null)
{if(!obj.ContainsKey(key)&&fallback.HasValue)return fallback.Value;
 if(obj[key] is JsonValue v&&BodyDefCodec.TryReadDouble(v,out double value))return value;throw new ArgumentException(key+" must be a finite number");}}
