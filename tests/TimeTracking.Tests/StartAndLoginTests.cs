/*
 * Checks startup and card login through the program's wiring. Once the wiring is built, no
 * migrations may remain and the listed tables must exist. Logging in with a card code stored on a
 * profile must set the app state's user. An unknown code must return null and leave nobody logged
 * in.
 */
using Microsoft.EntityFrameworkCore;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Tests;

public class StartAndLoginTests
{
    [Fact]
    public void Start_MigratesDatabaseToEveryTable()
    {
        using var wiring = new ProgramWiring();
        using var db = new Context();

        var tables = db.Database.SqlQueryRaw<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();

        Assert.Empty(db.Database.GetPendingMigrations());
        Assert.Subset(tables.ToHashSet(), new HashSet<string> { "UserProfiles", "LoginResults", "WorkTime", "CardLogs", "WorkTimeSync", "Tasks", "DBVersion", "UserWorkBreaks" });
    }

    [Fact]
    public async Task CardLogin_LogsInStoredProfileByCardCode_AndRefusesUnknownCard()
    {
        using var wiring = new ProgramWiring();
        ProgramWiring.AddUser(7, "04A1B2C3D4");
        var auth = wiring.Get<IAuthService>();

        // The card code travels in LoginModel's Email field.
        Assert.Null(await auth.Login(new LoginModel { Email = "FFFFFFFF" }));
        Assert.Null(wiring.AppState.User);
        Assert.False(wiring.AppState.IsUserLogin);

        var result = await auth.Login(new LoginModel { Email = "04A1B2C3D4" });

        Assert.Equal("04A1B2C3D4", result.CardCode);
        Assert.Equal(7, wiring.AppState.User.UserId);
        Assert.True(wiring.AppState.IsUserLogin);
    }
}
