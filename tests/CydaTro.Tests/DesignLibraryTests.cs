/*
 * Tests the parsers that turn the design service's JSON into a library of strip templates and
 * screens, and into a welcome-screen set with the list of assets it needs.
 */
using CydaTro.Core.Screens;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.Tests;

/// <summary>LoadAsync signs with the DPAPI device key, which only Windows has; its answer goes through ParseLibrary.</summary>
public sealed class DesignLibraryTests
{
    [Fact]
    public void The_studios_library_lists_its_strips_and_screens_and_one_nameless_entry_refuses_it_whole()
    {
        var library = CydaTroDesignApiClient.ParseLibrary("""
            {"templates":[{"id":"strip-1","name":"Strip","version":3,"width":600,"height":1800,"slots":[{"x":0,"y":0,"w":600,"h":400},{"x":0,"y":450,"w":600,"h":400}]}],
             "screens":[{"id":"scr-1","name":"Start","backgroundImage":"a.jpg","backgroundImagePortrait":"b.jpg"}]}
            """);

        var strip = Assert.Single(library.Templates);
        // Slot coordinates keep their JSON values: the second slot's y of 450 comes through as
        // 450d.
        Assert.Equal(("strip-1", 3, 2, 450d), (strip.Id, strip.Version, strip.Slots.Length, strip.Slots[1].Y));
        Assert.Equal(new ServiceScreenChoice("scr-1", "Start", "a.jpg", "b.jpg"), Assert.Single(library.Screens));
        // A single template whose id is only whitespace makes the whole parse throw
        // design_library_invalid instead of dropping that one entry.
        var invalid = Assert.Throws<InvalidOperationException>(() =>
            CydaTroDesignApiClient.ParseLibrary("""{"templates":[{"id":"strip-1"},{"id":" "}],"screens":[]}"""));
        Assert.Equal("design_library_invalid", invalid.Message);
    }

    [Fact]
    public void The_welcome_screens_background_video_is_among_the_assets_the_design_needs()
    {
        // The set is parsed for the 16:9 aspect, and device.screenId picks scr-1 out of
        // brand.screens.
        var set = WelcomeDesignParser.ParseSet("""
            {"brand":{"screens":[{"id":"scr-1","backgroundImage":"a.jpg","backgroundVideo":{"url":"loop.mp4"}}]},
             "device":{"screenId":"scr-1"}}
            """, "16:9");

        // RequiredAssets lists the background image first and then the background video's url.
        Assert.Equal(["a.jpg", "loop.mp4"], set.RequiredAssets);
    }
}
