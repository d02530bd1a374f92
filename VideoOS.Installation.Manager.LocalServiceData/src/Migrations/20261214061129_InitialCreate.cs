/*
 * Builds the SQLite schema for the local service's stored packages, sites and installed
 * components, and removes it again. Up first creates the three tables that reference nothing. Then
 * it creates ProductComponents, which points at PatchInstallProperties and SiteInfo, then the join
 * table that links components to packages, and last the indexes on the foreign key columns. Down
 * drops the tables so that no table is dropped while another still references it. Guids, dates and
 * strings are stored as TEXT, and bools and enum values as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VideoOS.Installation.Manager.LocalServiceData.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the join table below points at package rows. Uploaded and SignatureExpires are
            // the only nullable columns here that are not strings, and Location and ComponentType
            // hold enum values as integers.
            migrationBuilder.CreateTable(
                name: "PackageProperties",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    Uploaded = table.Column<bool>(type: "INTEGER", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: false),
                    Location = table.Column<int>(type: "INTEGER", nullable: false),
                    Url = table.Column<string>(type: "TEXT", nullable: true),
                    Hash = table.Column<string>(type: "TEXT", nullable: false),
                    IntegrityData = table.Column<string>(type: "TEXT", nullable: false),
                    HasDigitalSignature = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPackageSignatureValid = table.Column<bool>(type: "INTEGER", nullable: false),
                    Signer = table.Column<string>(type: "TEXT", nullable: true),
                    SignatureExpires = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ComponentType = table.Column<int>(type: "INTEGER", nullable: false),
                    InstallParameters = table.Column<string>(type: "TEXT", nullable: true),
                    UninstallParameters = table.Column<string>(type: "TEXT", nullable: true),
                    ReleaseNotes = table.Column<string>(type: "TEXT", nullable: true),
                    LastModified = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageProperties", x => x.Id);
                });

            // Patch rows must exist before ProductComponents, whose PatchInstallPropertiesId
            // refers to them. ProductComponentId here is a plain nullable column with no foreign
            // key constraint, so the schema does not tie it to a component row.
            migrationBuilder.CreateTable(
                name: "PatchInstallProperties",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ComponentType = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    ParentDisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    ProductComponentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<string>(type: "TEXT", nullable: false),
                    IsUsed = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatchInstallProperties", x => x.Id);
                });

            // Site rows are the principal of ProductComponents. IpAddresses is a single required
            // TEXT column, so any set of addresses is held as one string. RegistrationTime,
            // AuthorizationTime and LastReportedTime are all required, so a row needs a value for
            // each even before it is authorized.
            migrationBuilder.CreateTable(
                name: "SiteInfo",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Hostname = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    IpAddresses = table.Column<string>(type: "TEXT", nullable: false),
                    SiteCertificate = table.Column<string>(type: "TEXT", nullable: false),
                    IsAuthorized = table.Column<bool>(type: "INTEGER", nullable: false),
                    RegistrationTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AuthorizationTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastReportedTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    HasInstalledComponents = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastModified = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SiteInfo", x => x.Id);
                });

            // Each component belongs to exactly one site, since SiteInfoId is required. It belongs
            // to at most one patch record, since PatchInstallPropertiesId may be null.
            migrationBuilder.CreateTable(
                name: "ProductComponents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ComponentType = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: false),
                    Patched = table.Column<bool>(type: "INTEGER", nullable: false),
                    PatchInstallPropertiesId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SiteInfoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InstallDate = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductComponents", x => x.Id);
                    // Deleting a PatchInstallProperties row also deletes every component that
                    // refers to it; components with a null PatchInstallPropertiesId are not
                    // affected.
                    table.ForeignKey(
                        name: "FK_ProductComponents_PatchInstallProperties_PatchInstallPropertiesId",
                        column: x => x.PatchInstallPropertiesId,
                        principalTable: "PatchInstallProperties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a site deletes its components. Through the join table's cascade
                    // below, it also deletes their links to newer packages, while the package rows
                    // themselves stay.
                    table.ForeignKey(
                        name: "FK_ProductComponents_SiteInfo_SiteInfoId",
                        column: x => x.SiteInfoId,
                        principalTable: "SiteInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds the many-to-many link between components and the newer packages available for
            // them. It is created last because both of its foreign keys need their principal
            // tables to exist.
            migrationBuilder.CreateTable(
                name: "PackagePropertiesProductComponent",
                columns: table => new
                {
                    AvailableNewerPackagesId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductComponentId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a package be linked to a given component only once,
                    // so a second identical pair fails the insert. Its leading column
                    // AvailableNewerPackagesId also serves lookups by package, so only
                    // ProductComponentId gets a separate index below.
                    table.PrimaryKey("PK_PackagePropertiesProductComponent", x => new { x.AvailableNewerPackagesId, x.ProductComponentId });
                    table.ForeignKey(
                        name: "FK_PackagePropertiesProductComponent_PackageProperties_AvailableNewerPackagesId",
                        column: x => x.AvailableNewerPackagesId,
                        principalTable: "PackageProperties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_PackagePropertiesProductComponent_ProductComponents_ProductComponentId",
                        column: x => x.ProductComponentId,
                        principalTable: "ProductComponents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes on the foreign key columns let lookups by component, and the cascading
            // deletes from the principal tables, find rows without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_PackagePropertiesProductComponent_ProductComponentId",
                table: "PackagePropertiesProductComponent",
                column: "ProductComponentId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductComponents_PatchInstallPropertiesId",
                table: "ProductComponents",
                column: "PatchInstallPropertiesId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductComponents_SiteInfoId",
                table: "ProductComponents",
                column: "SiteInfoId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop order reverses the dependencies. The join table goes first, as it references
            // both PackageProperties and ProductComponents. PackageProperties follows once nothing
            // references it, and ProductComponents goes before the PatchInstallProperties and
            // SiteInfo tables it references.
            migrationBuilder.DropTable(
                name: "PackagePropertiesProductComponent");

            migrationBuilder.DropTable(
                name: "PackageProperties");

            migrationBuilder.DropTable(
                name: "ProductComponents");

            migrationBuilder.DropTable(
                name: "PatchInstallProperties");

            migrationBuilder.DropTable(
                name: "SiteInfo");
        }
    }
}
