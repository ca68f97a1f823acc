/*
 * Editable optimization settings for cloud compression, textures and LastHopeOptimization, with
 * IsChanged, a change event, ApplyChanges returning an async process, and Revert.
 */
using System;
using static ralveto.Project;
using @async;

namespace project.settings
{
	public interface IProjectOptimizationModel
	{
		CloudCompresionTypeEnum CloudCompresionType { get; set; }
		bool IsCloudCompresionGroupActive { get; }
		bool ShouldTexturesAreOptimizedForDesctop { get; set; }
		bool ShouldTexturesAreOptimizedForIPad { get; set; }
		bool ShouldTexturesArePurged { get; set; }
		bool IsTexturesGroupActive { get; }
		LastHopeOptimizationEnum LastHopeOptimization { get; set; }
		bool IsChanged { get; }
		event Action OnModelWasChanged;
		vibAsyncProcess ApplyChanges();
		void Revert();
	}
}
