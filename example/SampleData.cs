/*
 * Person and Note map, through NPoco's TableName and PrimaryKey attributes, to the SQLite tables
 * People and Notes. Seed creates and fills these tables once at startup, before the app serves
 * requests.
 */
using Microsoft.Data.Sqlite;
using NPoco;

namespace Talbezo.Example;

[TableName("People")]
[PrimaryKey("Id")]
public class Person
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }

    public string Role { get; set; }

    /// <summary>
    /// Stored in the INTEGER column Left, 0 for current and 1 for left. PeopleDataViewsBuilder
    /// splits its two views on this value.
    /// </summary>
    public bool Left { get; set; }
}

/// <summary>A note kept on an Umbraco content node, keyed by the node's Udi.</summary>
[TableName("Notes")]
[PrimaryKey("Id")]
public class Note
{
    public int Id { get; set; }

    public string NodeUdi { get; set; }

    public string Text { get; set; }
}

public static class SampleData
{
    /// <summary>Creates the site's own tables, with a few rows, where they are not there yet.</summary>
    public static void Seed(string connectionString)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Running this again leaves the data as it is: each table is created only when missing,
        // and each INSERT adds rows only when its table is empty.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS People (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Email TEXT, Role TEXT, Left INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS Notes (Id INTEGER PRIMARY KEY AUTOINCREMENT, NodeUdi TEXT NOT NULL, Text TEXT);
            INSERT INTO People (Name, Email, Role, Left)
                SELECT * FROM (VALUES ('Ada Lovelace', 'ada@example.com', 'Admin', 0), ('Alan Turing', 'alan@example.com', 'Developer', 0),
                    ('Grace Hopper', 'grace@example.com', 'Admin', 0), ('Linus Torvalds', 'linus@example.com', 'Developer', 0),
                    ('Margaret Hamilton', 'margaret@example.com', 'Developer', 1))
                WHERE NOT EXISTS (SELECT 1 FROM People);
            INSERT INTO Notes (NodeUdi, Text)
                SELECT * FROM (VALUES ('umb://document/8f3a0c526a3b4a4e9d0b2f1c3e5a7b01', 'Check the home page banner'))
                WHERE NOT EXISTS (SELECT 1 FROM Notes);
            """;
        command.ExecuteNonQuery();
    }
}
