/*
 * Checks the avatar fallback order: a configured file that exists comes first, then the saved
 * crop, then null.
 */
using System.IO;
using Xunit;

namespace IxdaVia.Tests;

public class AvatarHelperTests
{
    [Fact]
    public void EffectivePathPrefersConfiguredFileThenSavedCrop()
    {
        string configured = Path.Combine(TestData.Root, "picked.png");
        string gone = Path.Combine(TestData.Root, "gone.png");
        Directory.CreateDirectory(AvatarHelper.AvatarDir);
        // Deleting the saved crop first gives every run the same starting state.
        File.Delete(AvatarHelper.SavedAvatarPath);

        Assert.Null(AvatarHelper.GetEffectiveAvatarPath(gone));
        Assert.Null(AvatarHelper.GetEffectiveAvatarPath(""));

        File.WriteAllText(AvatarHelper.SavedAvatarPath, "crop");
        Assert.Equal(AvatarHelper.SavedAvatarPath, AvatarHelper.GetEffectiveAvatarPath(gone));

        File.WriteAllText(configured, "picked");
        Assert.Equal(configured, AvatarHelper.GetEffectiveAvatarPath(configured));
    }
}
