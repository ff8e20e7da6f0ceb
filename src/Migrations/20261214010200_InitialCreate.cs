/*
 * Builds the first schema of the program's local SQLite database: Up creates eight tables and one
 * index, and Down drops those tables again. The tables stand alone, with no foreign keys between
 * them, so links such as a work time's TaskId or UserId are plain integers that the database does
 * not check. Dates are kept as TEXT and booleans as INTEGER 0 or 1, the way EF Core's SQLite
 * provider stores them. EF Core runs Up once, when the database has not yet recorded this
 * migration in its history table, and runs Down only when the database is rolled back past it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TimeTracking.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row holds a card code, a terminal id, a success flag and a time. Nothing here
            // makes CardCode unique, so one code can have any number of rows, and both text
            // columns may be null.
            migrationBuilder.CreateTable(
                name: "CardLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CardCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Successful = table.Column<bool>(type: "INTEGER", nullable: false),
                    TerminalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    LoginAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation on Id makes it INTEGER PRIMARY KEY
                    // AUTOINCREMENT, so SQLite hands out ids that keep rising and are not reused
                    // after a row is deleted. The same holds for every table here except
                    // LoginResults.
                    table.PrimaryKey("PK_CardLogs", x => x.Id);
                });

            // Holds one Version text column beside its own id. No length is given for Version, and
            // nothing limits the table to a single row.
            migrationBuilder.CreateTable(
                name: "DBVersion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Version = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DBVersion", x => x.Id);
                });

            // Unlike the other tables, rows here have no generated id. The key is access_token
            // itself, so it must be non-null, and inserting a second row with the same token
            // fails. expires_in is an integer and ExpireOn a separate date column, and the schema
            // does not tie the two together.
            migrationBuilder.CreateTable(
                name: "LoginResults",
                columns: table => new
                {
                    access_token = table.Column<string>(type: "TEXT", nullable: false),
                    Successful = table.Column<bool>(type: "INTEGER", nullable: false),
                    error_description = table.Column<string>(type: "TEXT", nullable: true),
                    expires_in = table.Column<int>(type: "INTEGER", nullable: false),
                    token_type = table.Column<string>(type: "TEXT", nullable: true),
                    scope = table.Column<string>(type: "TEXT", nullable: true),
                    refresh_token = table.Column<string>(type: "TEXT", nullable: true),
                    user_email = table.Column<string>(type: "TEXT", nullable: true),
                    user_pasword = table.Column<string>(type: "TEXT", nullable: true),
                    ExpireOn = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // As a TEXT key it is compared as text with SQLite's default binary collation,
                    // so tokens that differ only in letter case are separate rows.
                    table.PrimaryKey("PK_LoginResults", x => x.access_token);
                });

            // Id is the local row key. TaskId, RevisionId and ProjectId are ordinary integer
            // columns with no unique index, so the table itself does not stop two rows with the
            // same TaskId. The maxLength values, such as 4000 for Description or 512 for
            // ProjectName, live only in EF Core's model, because SQLite does not enforce lengths
            // on a TEXT column, so longer text is stored as given.
            migrationBuilder.CreateTable(
                name: "Tasks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    TaskName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    TaskNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    RevisionId = table.Column<int>(type: "INTEGER", nullable: false),
                    RevisionNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectName = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    ProjectNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ProjectCode = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    ParentTaskName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ParentTaskNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ParentProjectName = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    ParentRevNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Category = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    IsDelegation = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaskType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Department = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    WBS = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Group = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Priority = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ProductionCell = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ResponsibilityUserCardCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ResponsibilityUserId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsGhostTask = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalCreateAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalUpdateAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SystemCreateAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SystemUpdateAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // All five date columns are non-null, so every row needs a value in each. A
                    // DateTime that was never set goes in as its default, 0001-01-01 00:00:00,
                    // stored as text.
                    table.PrimaryKey("PK_Tasks", x => x.Id);
                });

            // UserId is kept apart from the local Id. DayWorkingTimeNorm is the only REAL column
            // in the schema, so it can hold a fraction such as 7.5. DepartmentIds is one text
            // column with no length, so whatever ids it holds are kept as a single string.
            migrationBuilder.CreateTable(
                name: "UserProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    LastName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    AvatarUri = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    AvatarPath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    CardCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Position = table.Column<string>(type: "TEXT", maxLength: 250, nullable: true),
                    DayWorkingTimeNorm = table.Column<double>(type: "REAL", nullable: false),
                    GroupId = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    GroupName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    UpdateAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    WorkplaceId = table.Column<int>(type: "INTEGER", nullable: false),
                    DepartmentIds = table.Column<string>(type: "TEXT", nullable: true),
                    CanWorkWithoutTask = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserProfiles", x => x.Id);
                });

            // Day, Start, End and TimeAmount are all nullable, so a break row may carry any mix of
            // them. Besides Id, only UserId and LastSyncDateTime are required. BreakStartTime is
            // plain text rather than a date column.
            migrationBuilder.CreateTable(
                name: "UserWorkBreaks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    Day = table.Column<int>(type: "INTEGER", nullable: true),
                    Start = table.Column<DateTime>(type: "TEXT", nullable: true),
                    End = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TimeAmount = table.Column<int>(type: "INTEGER", nullable: true),
                    BreakStartTime = table.Column<string>(type: "TEXT", nullable: true),
                    LastSyncDateTime = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserWorkBreaks", x => x.Id);
                });

            // StartDateTime and StopDateTime are both required, so a row always stores some
            // StopDateTime value. TimeAmount and CountedSeconds are separate integers, and the
            // start and the stop each have their own sync flag. ServerId is nullable, unlike
            // RevId, TaskId and UserId, so a row can exist without it.
            migrationBuilder.CreateTable(
                name: "WorkTime",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RevId = table.Column<int>(type: "INTEGER", nullable: false),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    CardCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    StartTerminalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    StopTerminalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    StartDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StopDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TimeAmount = table.Column<int>(type: "INTEGER", nullable: false),
                    CountedSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    IsStartSync = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsStopSync = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinishStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    ServerId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkTime", x => x.Id);
                });

            // Repeats WorkTime's columns from RevId to CountedSeconds, plus LastSyncDateTime and
            // FinishStatus. It differs by tracking sync with an IsSynced flag plus IsStopped, and
            // by keeping HasErrorDuringSync with an ErrorMsgOnSync text. It has no ServerId
            // column.
            migrationBuilder.CreateTable(
                name: "WorkTimeSync",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RevId = table.Column<int>(type: "INTEGER", nullable: false),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    CardCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    StartTerminalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    StopTerminalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    StartDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StopDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TimeAmount = table.Column<int>(type: "INTEGER", nullable: false),
                    CountedSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSynced = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsStopped = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinishStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    HasErrorDuringSync = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErrorMsgOnSync = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkTimeSync", x => x.Id);
                });

            // The only index in this migration is non-unique, on UserWorkBreaks.UserId, so finding
            // one user's breaks need not scan the table while one user can still have many rows.
            migrationBuilder.CreateIndex(
                name: "IX_UserWorkBreaks_UserId",
                table: "UserWorkBreaks",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops every table Up created. With no foreign keys between them the order does not
            // matter. SQLite removes IX_UserWorkBreaks_UserId along with its table, so no separate
            // DropIndex is needed.
            migrationBuilder.DropTable(
                name: "CardLogs");

            migrationBuilder.DropTable(
                name: "DBVersion");

            migrationBuilder.DropTable(
                name: "LoginResults");

            migrationBuilder.DropTable(
                name: "Tasks");

            migrationBuilder.DropTable(
                name: "UserProfiles");

            migrationBuilder.DropTable(
                name: "UserWorkBreaks");

            migrationBuilder.DropTable(
                name: "WorkTime");

            migrationBuilder.DropTable(
                name: "WorkTimeSync");
        }
    }
}
