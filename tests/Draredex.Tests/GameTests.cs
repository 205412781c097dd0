/*
 * Checks that the station list comes from stations.json in the installed game folder, in file
 * order, and is empty while that file is moved away.
 */
using Draredex.Launcher;

namespace Draredex.Tests;

public class GameTests
{
    [Fact]
    public void StationsComeFromTheInstalledGameInOrder()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "game", "stations.json");
        Assert.Equal([("metastation", "MetaStation"), ("boxstation", "Box Station"), ("deltastation", "Delta Station")], Game.Stations());
        File.Move(file, file + ".away");
        try { Assert.Empty(Game.Stations()); }
        finally { File.Move(file + ".away", file); }
    }
}
