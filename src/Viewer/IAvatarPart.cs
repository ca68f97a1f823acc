/*
 * Declares the callback avatar parts implement to react after assets load.
 */
using AvatarData;

public interface IAvatarPart
{
	void OnAssetsLoaded();
}
