/*
 * Makes the company reference on audit events optional in the database, so an audit row can
 * outlive the company it belongs to. Up drops the foreign key, turns CompanyId into a nullable
 * column and re-creates the key with ON DELETE SET NULL. Down runs the same three steps in the
 * same order, but restores a required column and cascade delete. The key must be dropped before
 * the column changes and added back afterwards, because the delete rule lives on the constraint
 * and SET NULL only works on a column that accepts null. BuildTargetModel describes the full
 * entity model as it stands once Up has run, and changes nothing in the database itself.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;

namespace TorraNex.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BrickDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260409130334_AuditEventOptionalCompany")]
    public class AuditEventOptionalCompany : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Migrations have no operation that alters an existing foreign key. The constraint is
            // therefore dropped here and re-added under the same name once the column change is
            // done.
            migrationBuilder.DropForeignKey(
                name: "FK_AuditEvents_Companies_CompanyId",
                table: "AuditEvents");

            // Only nullability changes here: the CLR type stays Guid and the store type stays
            // TEXT, as the old* arguments show. After this step, rows can be written without a
            // company.
            migrationBuilder.AlterColumn<System.Guid>(
                name: "CompanyId",
                table: "AuditEvents",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(System.Guid),
                oldType: "TEXT");

            // SetNull means that deleting a Company keeps its audit events and clears their
            // CompanyId. That rule depends on the column accepting null, which is why this step
            // must come after the AlterColumn above.
            migrationBuilder.AddForeignKey(
                name: "FK_AuditEvents_Companies_CompanyId",
                table: "AuditEvents",
                column: "CompanyId",
                principalTable: "Companies",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in the same order: drop the constraint, change the column, then
            // re-add the constraint with the delete rule that Up replaced.
            migrationBuilder.DropForeignKey(
                name: "FK_AuditEvents_Companies_CompanyId",
                table: "AuditEvents");

            // A required column needs a value for any existing row whose CompanyId is null, so
            // defaultValue supplies one. oldNullable: true tells the operation that the column
            // currently allows null.
            migrationBuilder.AlterColumn<System.Guid>(
                name: "CompanyId",
                table: "AuditEvents",
                type: "TEXT",
                nullable: false,
                defaultValue: new System.Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(System.Guid),
                oldType: "TEXT",
                oldNullable: true);

            // Cascade puts back the rule that Up replaced: deleting a Company also deletes its
            // audit events.
            migrationBuilder.AddForeignKey(
                name: "FK_AuditEvents_Companies_CompanyId",
                table: "AuditEvents",
                column: "CompanyId",
                principalTable: "Companies",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            // Records which EF Core version produced this model; it is metadata only and creates
            // nothing in the database.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.0");

            // Preferences are keyed by a string of up to 128 characters, with no value generation
            // configured, so every row needs its Key set before insert.
            modelBuilder.Entity("TorraNex.Core.Entities.AppPreference", b =>
                {
                    b.Property<string>("Key")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // The stored value is required and limited to 4096 characters.
                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    b.ToTable("AppPreferences");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.AuditEvent", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // ActorUserId is optional, so an event can be stored without an acting user.
                    b.Property<System.Guid?>("ActorUserId")
                        .HasColumnType("TEXT");

                    // Guid? here matches the nullable column that Up creates, so in this model an
                    // audit event may belong to no company.
                    b.Property<System.Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    // DetailsJson has neither IsRequired nor a maximum length, so at the model
                    // level it is optional and unbounded.
                    b.Property<string>("DetailsJson")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("EntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("OccurredAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Summary")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexes the foreign key to users, which serves lookups of a user's events
                    // and the SetNull update when a user is deleted.
                    b.HasIndex("ActorUserId");

                    // Composite index with CompanyId first: it serves queries that filter by
                    // company and then order or range over OccurredAtUtc, such as one company's
                    // events in time order.
                    b.HasIndex("CompanyId", "OccurredAtUtc");

                    b.ToTable("AuditEvents");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Category", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique per (CompanyId, Name): two companies can each have a category with
                    // the same name, but one company cannot have two.
                    b.HasIndex("CompanyId", "Name")
                        .IsUnique();

                    b.ToTable("Categories");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Company", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowNegativeStock")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // Every company has a required owner. The relationship configured further down
                    // uses Restrict, so a user who owns a company cannot be deleted while that
                    // company exists.
                    b.Property<System.Guid>("OwnerUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Name is indexed but not unique, so companies may share a name.
                    b.HasIndex("Name");

                    b.HasIndex("OwnerUserId");

                    b.ToTable("Companies");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.CompanyMembership", b =>
                {
                    b.Property<System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // The composite key allows one membership row per user and company pair, with
                    // a single role string on that row.
                    b.HasKey("UserId", "CompanyId");

                    // Filtered unique index: only rows whose Role is 'super_user' enter it. Each
                    // company can therefore have at most one super_user, while any number of
                    // members can hold other roles.
                    b.HasIndex("CompanyId")
                        .IsUnique()
                        .HasFilter("[Role] = 'super_user'");

                    b.ToTable("CompanyMemberships");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Item", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Barcode is optional, limited to 128 characters and carries no index or
                    // uniqueness rule.
                    b.Property<string>("Barcode")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CategoryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsConsumable")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    // Precision (18, 4) allows 18 significant digits with 4 after the point, for
                    // example 12345678901234.5678. Both reorder limits are optional, and nothing
                    // here requires ReorderMin to be at most ReorderMax.
                    b.Property<decimal?>("ReorderMax")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("ReorderMin")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // UnitOfMeasure is required and limited to 32 characters.
                    b.Property<string>("UnitOfMeasure")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CategoryId");

                    // Item codes are unique within a company, not across companies.
                    b.HasIndex("CompanyId", "Code")
                        .IsUnique();

                    b.ToTable("Items");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.ItemSiteQuantity", b =>
                {
                    b.Property<System.Guid>("ItemId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SiteId")
                        .HasColumnType("TEXT");

                    // Quantity uses the same (18, 4) precision as the reorder limits; the model
                    // puts no lower bound on it.
                    b.Property<decimal>("Quantity")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    // Keyed by the item and site pair, so each item has at most one quantity row
                    // per site.
                    b.HasKey("ItemId", "SiteId");

                    // The primary key index leads with ItemId, so this separate index is what
                    // serves lookups and cascade deletes by SiteId alone.
                    b.HasIndex("SiteId");

                    b.ToTable("ItemSiteQuantities");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Site", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unlike the Categories index, this (CompanyId, Name) index is not unique, so
                    // the schema allows two sites of one company to share a name.
                    b.HasIndex("CompanyId", "Name");

                    b.ToTable("Sites");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.User", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailOrUsername")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // PasswordHash is required, while RecoveryKeyHash below may be null; both are
                    // limited to 512 characters.
                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("RecoveryKeyHash")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // EmailOrUsername must be unique across all users, not per company.
                    b.HasIndex("EmailOrUsername")
                        .IsUnique();

                    b.ToTable("Users");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.UserLegalAcceptance", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset>("AcceptedAtUtc")
                        .HasColumnType("TEXT");

                    // Both accepted version strings are required but have no length limit.
                    b.Property<string>("AcceptedPrivacyVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AcceptedTermsVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The composite unique index below leads with UserId, so this separate index
                    // is what serves lookups and cascade deletes by CompanyId alone.
                    b.HasIndex("CompanyId");

                    // Allows at most one acceptance row per user and company pair.
                    b.HasIndex("UserId", "CompanyId")
                        .IsUnique();

                    b.ToTable("UserLegalAcceptances");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.AuditEvent", b =>
                {
                    // Both audit references use SetNull, so deleting a user or a company leaves
                    // the audit row in place with only that reference cleared.
                    b.HasOne("TorraNex.Core.Entities.User", "Actor")
                        .WithMany("AuditEvents")
                        .HasForeignKey("ActorUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.SetNull);

                    // This is the relationship that Up changes; the SetNull here matches the
                    // constraint added there.
                    b.HasOne("TorraNex.Core.Entities.Company", "Company")
                        .WithMany("AuditEvents")
                        .HasForeignKey("CompanyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.SetNull);

                    b.Navigation("Actor");

                    b.Navigation("Company");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Category", b =>
                {
                    b.HasOne("TorraNex.Core.Entities.Company", "Company")
                        .WithMany("Categories")
                        .HasForeignKey("CompanyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Company");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Company", b =>
                {
                    // WithMany() without an argument means User exposes no collection of owned
                    // companies. Restrict blocks deleting a user who still owns a company.
                    b.HasOne("TorraNex.Core.Entities.User", "Owner")
                        .WithMany()
                        .HasForeignKey("OwnerUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Owner");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.CompanyMembership", b =>
                {
                    // A membership is removed along with either its company or its user.
                    b.HasOne("TorraNex.Core.Entities.Company", "Company")
                        .WithMany("Memberships")
                        .HasForeignKey("CompanyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("TorraNex.Core.Entities.User", "User")
                        .WithMany("Memberships")
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Company");

                    b.Navigation("User");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Item", b =>
                {
                    // Restrict means a category that still has items cannot be deleted; its items
                    // must be moved or removed first.
                    b.HasOne("TorraNex.Core.Entities.Category", "Category")
                        .WithMany("Items")
                        .HasForeignKey("CategoryId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Items belong to a company directly as well as through their category, and
                    // deleting the company cascades to them.
                    b.HasOne("TorraNex.Core.Entities.Company", "Company")
                        .WithMany("Items")
                        .HasForeignKey("CompanyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Category");

                    b.Navigation("Company");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.ItemSiteQuantity", b =>
                {
                    // A quantity row is removed along with either its item or its site.
                    b.HasOne("TorraNex.Core.Entities.Item", "Item")
                        .WithMany("SiteQuantities")
                        .HasForeignKey("ItemId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("TorraNex.Core.Entities.Site", "Site")
                        .WithMany("ItemQuantities")
                        .HasForeignKey("SiteId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Item");

                    b.Navigation("Site");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Site", b =>
                {
                    // Deleting a company cascades to its sites, and from there to their quantity
                    // rows.
                    b.HasOne("TorraNex.Core.Entities.Company", "Company")
                        .WithMany("Sites")
                        .HasForeignKey("CompanyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Company");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.UserLegalAcceptance", b =>
                {
                    // WithMany() without a name means neither Company nor User exposes a
                    // collection of legal acceptances, so these rows can only be reached from this
                    // side.
                    b.HasOne("TorraNex.Core.Entities.Company", "Company")
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("TorraNex.Core.Entities.User", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Company");

                    b.Navigation("User");
                });

            // These closing blocks name the collection side of the relationships configured above,
            // so the model records each inverse navigation property.
            modelBuilder.Entity("TorraNex.Core.Entities.Category", b =>
                {
                    b.Navigation("Items");
                });

            // Company exposes five collections. Ownership and legal acceptances have none here,
            // which matches their WithMany() calls above.
            modelBuilder.Entity("TorraNex.Core.Entities.Company", b =>
                {
                    b.Navigation("AuditEvents");

                    b.Navigation("Categories");

                    b.Navigation("Items");

                    b.Navigation("Memberships");

                    b.Navigation("Sites");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Item", b =>
                {
                    b.Navigation("SiteQuantities");
                });

            modelBuilder.Entity("TorraNex.Core.Entities.Site", b =>
                {
                    b.Navigation("ItemQuantities");
                });

            // User exposes its audit events and memberships. Company ownership and legal
            // acceptances have no collection on this side.
            modelBuilder.Entity("TorraNex.Core.Entities.User", b =>
                {
                    b.Navigation("AuditEvents");

                    b.Navigation("Memberships");
                });
        }
    }
}
