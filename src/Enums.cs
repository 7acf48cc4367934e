namespace BetterLab;

// The options that Settings keeps by name, with the members of each entry's description in order;
// Quality4.Off is what PostFx uses while the mod is off.
public enum Preset { Vanilla, Performance, Balanced, Quality, Ultra, RTX, Custom }
public enum ResMode { Game, Fixed, Auto }
public enum Msaa { Game, Off, X2, X4, X8 }
public enum Quality4 { Game, Low, Medium, High, Ultra, Off }
public enum AoMode { Game, Off, Low, Medium, High, UltraGI }
public enum Reflections { Game, Off, On, High }
public enum TexMode { Game, AF16, Sharp, UltraSharp }
public enum Detail { Game, Near, Normal, Far, Ultra }
public enum BloomMode { Game, Off, Soft, Normal, Strong }
public enum ToneMap { Game, Neutral, ACES, Off }
public enum GodRays { Game, Off, Normal, Strong }
public enum WeatherType { Level, Sunny, Clear, Cloudy, Overcast, Fog, Rain, Storm, Snow, Sunset, Night }
