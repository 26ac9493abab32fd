namespace ArmadaData
{
    /// <summary>
    /// Who a scope (or an action within it) acts on. Default, the value when the XML leaves it
    /// out, keeps the entity that runs the event as invoker and the other entity as target.
    /// </summary>
    public enum ScopeTargetType
    {
        Default,
        Other,
        Parent,
        All,
        Commander
    }
}
