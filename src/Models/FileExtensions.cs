// ReSharper disable CheckNamespace

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
	/// <summary>
    /// Represents the file extensions and their corresponding labels in a file dialog 
    /// context-specific to the firewall configuration.
    /// </summary>
    public sealed class FileExtensions
	{
		/// <summary>
	    /// Gets or sets the user-friendly label presented to the user, usually 
	    /// explaining the purpose of the associated extensions. 
	    /// </summary>
		public string Label { get; set; }

	    /// <summary>
	    /// Gets or sets the actual file extensions associated with the label, 
	    /// providing the system an understanding of what file types the user must select.
	    /// </summary>
		public string Extensions { get; set; }
	}
}
