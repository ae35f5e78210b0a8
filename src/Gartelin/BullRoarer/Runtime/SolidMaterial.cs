/*
 * Names the acoustic material of a surface; a probe averages its absorption and resonance over the
 * room's surface, and the int value of each member indexes the table, so inserting a member shifts
 * every later one.
 */
namespace Gartelin.BullRoarer.Runtime
{
    /// <summary>
    /// In the order of SolidMaterialProperties.SOLID_MATERIALS.
    /// </summary>
    public enum SolidMaterial
    {
        /// <summary>
        /// A probe gives this material to each patch where a ray escapes, so openings reflect
        /// nothing and absorb every band.
        /// </summary>
        IncorporealNotReflective,
        IncorporealReflective,
        BrickWallPainted,
        BrickWallUnpainted,
        ConcreteWallPainted,
        ConcreteWallUnpainted,
        Carpet,
        ThinWood,
        ThickWood,
        ThinGlass,
        ThickGlass,
        RockWool,
        PlasterWall,
        PolyurethaneFoam,
        Snow,
        Water,
        Plastic,
        Sand,
        Stone,
        ThinSteel,
        ThickSteel,
        Rubber,
        UltraDenseNotReflective,
        UltraDenseReflective
    }
}
