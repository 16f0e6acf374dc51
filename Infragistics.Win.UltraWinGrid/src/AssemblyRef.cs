#region Using directives

using System;
using System.Windows.Forms;
using System.Reflection;

#endregion

namespace Infragistics.Win.UltraWinGrid
{
	/// <summary>
	/// AssemblyRef class - for internal use only - not intended to be called from user code.
	/// </summary>
	internal class AssemblyRef
	{

#region Internal Assembly Constants

		// ** Please ensure these constants are updated appropriately when the assembly version is incremented. **
		internal const string BinderAssemblyName			= "Infragistics.Win.UltraWinGrid.v7.2";
		/// <summary>
		/// Kept identical to BinderAssemblyName; its v7.2 suffix should match the version in the
		/// references below.
		/// </summary>
		internal const string AssemblyName						= "Infragistics.Win.UltraWinGrid.v7.2";
		internal const string AssemblyProduct					= "Infragistics.Win.UltraWinGrid";
		internal const string AssemblyDescriptionBase			= "Infragistics UltraGrid control class library";
		internal const string Configuration						= "Release";
		internal const string ProductTitleSuffix				= "";

		#region Resource Support

		// This is the base resource file name within the specific assembly.
		//
		public const string BaseResourceName					= "Infragistics.Win.UltraWinGrid.strings";

		/// <summary>
		/// Shared by Design and FormulaBuilderDesign, so changing it renames both referenced
		/// assemblies at once.
		/// </summary>
		private const String AssemblyPrefix						= "Infragistics";
		/// <summary>
		/// Full strong names used to load the design-time assembly; the version, culture and public
		/// key token must match the deployed assembly exactly, or loading fails.
		/// </summary>
		public const string Design								= AssemblyPrefix + ".Win.v7.2.Design, Version=7.2.20072.1067, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";
		public const string FormulaBuilderDesign				= AssemblyPrefix + ".Win.UltraWinCalcManager.v7.2.FormulaBuilder, Version=7.2.20072.1067, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";
		#endregion


#endregion

	}

}
