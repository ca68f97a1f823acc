namespace Evvirel
{
    /// <summary>The up axis of the Inventor model, as SceneDesc reads it from the camera.</summary>
    public enum INV_CoordSystem
    {
        Z_UP,
        Y_UP,
    }

    namespace Properties
    {
        /// <summary>The add-in's settings (its Settings.settings is not in the first commit): the up-axis choice Position compares with.</summary>
        internal sealed partial class Settings
        {
            internal static class invUpCoorditateSys
            {
                internal const INV_CoordSystem inv_coord_z_up = INV_CoordSystem.Z_UP;
                internal const INV_CoordSystem inv_coord_y_up = INV_CoordSystem.Y_UP;
            }
        }
    }
}
