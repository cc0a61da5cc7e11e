namespace DalveDex.Desktop.Canvas.Basemap;

/// <summary>The background imagery shown beneath the survey drawing.</summary>
public enum BasemapType { Off, Satellite, Roadmap, Nasa, Esri, OpenStreetMap }
