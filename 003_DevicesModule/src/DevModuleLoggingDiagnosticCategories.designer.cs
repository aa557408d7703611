#pragma warning disable 1591

namespace DevicesModule
{
	public static class DevModuleLoggingDiagnosticCategories {
		
		public const string VigilanteProgrammer = "vglnt_prg";
	}
}
