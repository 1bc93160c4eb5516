namespace SolbeTec.MVC
{
	/// <summary>
	/// One recorded property change: OverwriteWithModel collects these instead of raising events,
	/// and ControllerBase.ThrowChangeEvents raises them later on each model.
	/// </summary>
	public class ModelPropertyChange
	{
		public ModelBase Model { get; private set; }
		public string PropertyName { get; private set; }

		public ModelPropertyChange(ModelBase _model, string _propertyName)
		{
			Model = _model;
			PropertyName = _propertyName;
		}
	}
}
