namespace live2d.Euclid.SDKUnity.Native
{
	/// <summary>
	/// One model parameter: its name, range and default value.
	/// </summary>
	public struct ParameterInfo
	{
		public readonly string name;
		public readonly float minimum;
		public readonly float maximum;
		public readonly float initial;

		public ParameterInfo(string name, float minimum, float maximum, float initial)
		{
			this.name = name;
			this.minimum = minimum;
			this.maximum = maximum;
			this.initial = initial;
		}
	}
}
