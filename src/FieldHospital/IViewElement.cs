namespace FieldHospital
{
    /// <summary>
    /// The same view contract comes in three forms, so an element can take one, two or three data
    /// sources.
    /// </summary>
    public interface IViewElement <TData, UData, VData>
    {
        /// <param name="tdata">Table Datalake</param>
        /// <param name="udata">User Datalake</param>
        /// <param name="vdata">View Datalake</param>
        void UpdateVisuals (TData tdata, UData udata, VData vdata);

        /// <summary>
        /// Toggle prefab visuals.
        /// </summary>
        void ToggleVisuals (bool toggle);
    }

    /// <summary>
    /// This is the single-source form of the contract.
    /// </summary>
    public interface IViewElement <TData>
    {
        void UpdateVisuals (TData data);

        void ToggleVisuals (bool toggle);
    }

    public interface IViewElement <TData, UData>
    {
        void UpdateVisuals (TData tdata, UData udata);

        void ToggleVisuals (bool toggle);
    }
}
