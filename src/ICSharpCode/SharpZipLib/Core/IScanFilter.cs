namespace ICSharpCode.SharpZipLib.Core
{
	#region IScanFilter

	/// <summary>
	/// Scan filters can be used in conjunction with <see cref="FileSystemScanner">scanning</see> files and directories.
	/// </summary>
	public interface IScanFilter
	{
		/// <summary>
		/// Should a source item be included as a match?
		/// </summary>
		/// <param name="name">The name to check.</param>
		/// <returns>True if the name matches, false otherwise.</returns>
		/// <remarks>The name can be a file or directory name.</remarks>
		bool IsMatch(string name);
	}
	#endregion
}
