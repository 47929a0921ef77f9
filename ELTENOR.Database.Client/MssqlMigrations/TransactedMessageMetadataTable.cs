/*
 * Adds the TransactedMessageMetadatas table to the SQL Server schema in Up and removes it in Down,
 * so the two must stay mirror images for rollback to work.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ELTENOR.Database.Client.MssqlMigrations
{
    public partial class TransactedMessageMetadataTable : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // TransactedMessageId is a nullable int with no foreign key constraint, so a metadata
            // row may point at no message.
            migrationBuilder.CreateTable(
                name: "TransactedMessageMetadatas",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn),
                    Key = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true),
                    TransactedMessageId = table.Column<int>(nullable: true),
                    IdentifierType = table.Column<string>(nullable: true),
                    Identifier = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is an identity column, so the database assigns key values on insert.
                    table.PrimaryKey("PK_TransactedMessageMetadatas", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored metadata row; rolling back loses that data.
            migrationBuilder.DropTable(
                name: "TransactedMessageMetadatas");
        }
    }
}
