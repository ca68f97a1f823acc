namespace Evvirel
{
    partial class PropComponent
    {
        /// <summary>
        /// Properties of MEP (fabrication) objects: the property sets attached to the entity, each
        /// property grouped under its set's name.
        /// </summary>
        void AddFabricationProperies(Autodesk.AutoCAD.DatabaseServices.Entity ent)
        {
            if (Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySets(ent).Count > 0)
                GatherAutoCADProprtySet(ent);
        }
    }
}
