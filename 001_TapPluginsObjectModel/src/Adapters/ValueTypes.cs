namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// The <see cref="DValue.Type"/> names expected on the front end
    /// </summary>
    public enum ValueTypes
    {
        /// <summary>
        /// The value represents a property on a TapStep
        /// </summary>
        StepProperty,
        /// <summary>
        /// The value represents an Instrument or DUT object
        /// </summary>
        Resource,
        /// <summary>
        /// The value represents a step (used to reference dependencies of one TapStep property to another).
        /// </summary>
        Step,
        /// <summary>
        /// The value represents a .NET type. This is sent to the front-end as a name of the type.
        /// </summary>
        Type,
    }
}
