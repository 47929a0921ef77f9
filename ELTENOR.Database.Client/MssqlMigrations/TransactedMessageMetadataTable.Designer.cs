#pragma warning disable 1591
#pragma warning restore 1591
using Microsoft.EntityFrameworkCore;

namespace ELTENOR.Database.Client.MssqlMigrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::ELTENOR.Database.Client.DatabaseContextMssql))]
    [global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20200912232159_TransactedMessageMetadataTable")]
    partial class TransactedMessageMetadataTable
    {
        /// <summary> Builds the model for this context. </summary>
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 128)
                .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Alias", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Description");

                b.Property<global::System.Int32>("EndpointId");

                b.Property<global::System.String>("Value");

                b.HasKey("Id");

                b.HasIndex("EndpointId");

                b.ToTable("Aliases");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.AtlasDelayedCall", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("CallData");

                b.Property<global::System.String>("CallName");

                b.Property<global::System.DateTime>("CreatedDate");

                b.HasKey("Id");

                b.ToTable("AtlasDelayedCalls");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.AuditLog", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.Int32>("AuditLogTypeId");

                b.Property<global::System.String>("LogIdentifer");

                b.Property<global::System.String>("Message");

                b.Property<global::System.String>("RelatedTo");

                b.Property<global::System.Int32?>("RelatedToId");

                b.Property<global::System.DateTime>("Timestamp");

                b.HasKey("Id");

                b.ToTable("AuditLogs");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.AuditLogType", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Value");

                b.HasKey("Id");

                b.ToTable("AuditLogTypes");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.BlacklistedIP", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.Int32>("Attempts");

                b.Property<global::System.DateTime?>("BlockedUntil");

                b.Property<global::System.String>("IPAddress");

                b.Property<global::System.DateTime>("LastAttempt");

                b.HasKey("Id");

                b.ToTable("BlacklistedIPs");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Endpoint", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Name");

                b.Property<global::System.Int32?>("ProfileId");

                b.Property<global::System.String>("Value");

                b.HasKey("Id");

                b.HasIndex("ProfileId");

                b.ToTable("Endpoints");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Form", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Definition");

                b.Property<global::System.String>("FormIdentifier");

                b.Property<global::System.Boolean>("SendJSON");

                b.Property<global::System.Boolean>("SendPDF");

                b.Property<global::System.String>("Status");

                b.Property<global::System.String>("Title");

                b.HasKey("Id");

                b.HasIndex("FormIdentifier");

                b.ToTable("Forms");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Industry", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("IndustryName");

                b.HasKey("Id");

                b.ToTable("Industries");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Key", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Alias");

                b.Property<global::System.DateTime?>("CreatedAt");

                b.Property<global::System.Int32>("EndpointId");

                b.Property<global::System.DateTime?>("ExpiresAt");

                b.Property<global::System.String>("Private");

                b.Property<global::System.String>("Public");

                b.HasKey("Id");

                b.ToTable("Keys");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.LiteAccount", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.DateTime>("CreatedAt");

                b.Property<global::System.String>("EmailAddress");

                b.Property<global::System.DateTime>("ExpiresAt");

                b.Property<global::System.DateTime?>("LastTransferDate");

                b.Property<global::System.String>("Message");

                b.Property<global::System.Boolean>("PendingDelete");

                b.Property<global::System.String>("Pin");

                b.Property<global::System.Boolean>("Published");

                b.Property<global::System.Int32>("TransferLimit");

                b.HasKey("Id");

                b.ToTable("LiteAccounts");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.LiteAccountForm", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.Int32>("FormId");

                b.Property<global::System.Int32>("LiteAccountId");

                b.HasKey("Id");

                b.ToTable("LiteAccountForms");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Profile", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Address");

                b.Property<global::System.String>("Description");

                b.Property<global::System.String>("EmailOffice");

                b.Property<global::System.Boolean>("HideInPublicAddressBook");

                b.Property<global::System.Int32>("IndustryId");

                b.Property<global::System.Boolean>("IsMyProfile");

                b.Property<global::System.String>("LegalName");

                b.Property<global::System.String>("Logo");

                b.Property<global::System.String>("MainContactEmailAddress");

                b.Property<global::System.String>("MainContactFirstName");

                b.Property<global::System.String>("MainContactLastName");

                b.Property<global::System.String>("MainContactMobileNumber");

                b.Property<global::System.String>("PhoneOffice");

                b.Property<global::System.String>("ProfileIdentifier");

                b.Property<global::System.String>("TradingName");

                b.HasKey("Id");

                b.ToTable("Profiles");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.QueuedMessage", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("ErrorMessage");

                b.Property<global::System.String>("FileHash");

                b.Property<global::System.String>("FileType");

                b.Property<global::System.Int32?>("PayloadId");

                b.Property<global::System.Boolean>("PreventTransfer");

                b.Property<global::System.Int32>("ProfileId");

                b.Property<global::System.DateTime>("QueuedAt");

                b.Property<global::System.Int32>("RetryCount");

                b.HasKey("Id");

                b.ToTable("QueuedMessages");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Rule", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Description");

                b.Property<global::System.Boolean>("Enabled");

                b.Property<global::System.String>("GlobalVariables");

                b.Property<global::System.String>("RuleCode");

                b.Property<global::System.String>("RuleName");

                b.Property<global::System.Boolean>("RunOnInboundEnd");

                b.Property<global::System.Boolean>("RunOnInboundStart");

                b.Property<global::System.Boolean>("RunOnLiteAccountInboundEnd");

                b.Property<global::System.Boolean>("RunOnLiteAccountInboundStart");

                b.Property<global::System.Boolean>("RunOnOutboundEnd");

                b.Property<global::System.Boolean>("RunOnOutboundStart");

                b.Property<global::System.String>("TestCode");

                b.Property<global::System.String>("Using");

                b.HasKey("Id");

                b.ToTable("Rules");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.RuleExecution", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.Boolean>("AbortTransfer");

                b.Property<global::System.String>("BatchId");

                b.Property<global::System.String>("Details");

                b.Property<global::System.Int32?>("Duration");

                b.Property<global::System.String>("ErrorMessage");

                b.Property<global::System.String>("ExecutionError");

                b.Property<global::System.Boolean>("ExecutionSuccessful");

                b.Property<global::System.DateTime?>("FinishedAt");

                b.Property<global::System.String>("InputData");

                b.Property<global::System.Boolean>("IsTest");

                b.Property<global::System.Int32>("RuleId");

                b.Property<global::System.String>("Runtime");

                b.Property<global::System.Int32>("SequenceNumber");

                b.Property<global::System.DateTime>("StartedAt");

                b.Property<global::System.Boolean>("Success");

                b.Property<global::System.String>("TestsFailed");

                b.Property<global::System.String>("TestsPassed");

                b.Property<global::System.Int32?>("TransactedMessageId");

                b.HasKey("Id");

                b.ToTable("RuleExecutions");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Session", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("AuthProvider");

                b.Property<global::System.String>("IPAddress");

                b.Property<global::System.Boolean>("LoggedOut");

                b.Property<global::System.DateTime>("SessionExpires");

                b.Property<global::System.DateTime>("SessionStarted");

                b.Property<global::System.String>("SessionToken");

                b.Property<global::System.Int32>("UserId");

                b.HasKey("Id");

                b.ToTable("Sessions");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Setting", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.Boolean>("AllowEditInUI");

                b.Property<global::System.Boolean>("CanResetToDefault");

                b.Property<global::System.String>("DefaultValue");

                b.Property<global::System.Boolean>("EnforceDefaultOnStart");

                b.Property<global::System.String>("Key");

                b.Property<global::System.Boolean>("OverrideDefaultOnStart");

                b.Property<global::System.Boolean>("ShowInUI");

                b.Property<global::System.String>("Value");

                b.HasKey("Id");

                b.ToTable("Settings");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Status", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Value");

                b.HasKey("Id");

                b.ToTable("Statuses");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.TransactedMessage", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.DateTime?>("CompletedAt");

                b.Property<global::System.String>("Direction");

                b.Property<global::System.String>("FileHash");

                b.Property<global::System.String>("FileName");

                b.Property<global::System.Int64>("FileSize");

                b.Property<global::System.String>("FileType");

                b.Property<global::System.Int32?>("KeyId");

                b.Property<global::System.Int32?>("LiteAccountId");

                b.Property<global::System.Boolean>("LiteAccountTransfer");

                b.Property<global::System.String>("Password");

                b.Property<global::System.String>("Receiver");

                b.Property<global::System.String>("Sender");

                b.Property<global::System.DateTime>("StartedAt");

                b.Property<global::System.Int32>("StatusId");

                b.Property<global::System.String>("TempFileName");

                b.Property<global::System.Int32>("TotalChunks");

                b.HasKey("Id");

                b.ToTable("TransactedMessages");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.TransactedMessageAttempt", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.DateTime?>("CompletedAt");

                b.Property<global::System.String>("ErrorMessage");

                b.Property<global::System.DateTime>("StartedAt");

                b.Property<global::System.Int32>("StatusId");

                b.Property<global::System.Int32>("TransactedMessageId");

                b.HasKey("Id");

                b.ToTable("TransactedMessageAttempts");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.TransactedMessageMetadata", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("Identifier");

                b.Property<global::System.String>("IdentifierType");

                b.Property<global::System.String>("Key");

                b.Property<global::System.Int32?>("TransactedMessageId");

                b.Property<global::System.String>("Value");

                b.HasKey("Id");

                b.ToTable("TransactedMessageMetadatas");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.User", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.String>("FirstName");

                b.Property<global::System.String>("LastName");

                b.Property<global::System.String>("PasswordHash");

                b.Property<global::System.String>("PasswordSalt");

                b.Property<global::System.String>("UserType");

                b.Property<global::System.String>("Username");

                b.HasKey("Id");

                b.ToTable("Users");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.TransactedMessagePart", b =>
            {
                b.Property<global::System.Int32>("Id")
                    .ValueGeneratedOnAdd()
                    .HasAnnotation("SqlServer:ValueGenerationStrategy", global::Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                b.Property<global::System.Int32>("PartNumber");

                b.Property<global::System.Int32>("TransactedMessageId");

                b.HasKey("Id");

                b.ToTable("TransactedMessageParts");
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Alias", b =>
            {
                b.HasOne("ELTENOR.Database.Client.Entities.Endpoint", null)
                    .WithMany("Aliases")
                    .HasForeignKey("EndpointId")
                    .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("ELTENOR.Database.Client.Entities.Endpoint", b =>
            {
                b.HasOne("ELTENOR.Database.Client.Entities.Profile", null)
                    .WithMany("Endpoints")
                    .HasForeignKey("ProfileId");
            });
#pragma warning restore 612, 618
        }
    }
}
