// The material of a tile, wall or object is the acoustic material of the propagation plug-in.
global using MaterialType = Gartelin.BullRoarer.Runtime.SolidMaterial;
