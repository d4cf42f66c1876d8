namespace NationalInstruments.Internal
{
	internal class NIAssemblyInfo
	{
		public const string Version = "18.5.0.0";

		public const string ReadableFileVersion = "18.5.0f6088";

		public const string FileVersion = "18.5.0.55240";
	}
}
