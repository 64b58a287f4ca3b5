using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Torridor.Business;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Imagery;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Reference;
using Torridor.Business.DomainEntities.Sso;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.Services;
using Torridor.Common;

namespace Torridor.DataEf
{
    /// <summary>
    /// Entity Framework Core DbContext for Torridor
    /// </summary>
    public class TorridorDbContext : DbContext
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Initializes a new instance of the Torridor.DataEf.TorridorDbContext class
        /// </summary>
        /// <param name="contextOptions"></param>
        public TorridorDbContext(DbContextOptions<TorridorDbContext> contextOptions) : base(contextOptions)
        {
        }

        /// <summary>
        /// Configure the context options
        /// </summary>
        /// <param name="optionsBuilder"></param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Base maps
        /// </summary>
        public virtual DbSet<BaseMap>? BaseMaps { get; set; }

        /// <summary>
        /// Hosted imagery
        /// </summary>
        public virtual DbSet<HostedImagery>? HostedImagery { get; set; }

        /// <summary>
        /// Gets or sets the collection of user accounts in the application.
        /// </summary>
        public virtual DbSet<User>? Users { get; set; }

        /// <summary>
        /// Gets or sets the collection of user upgrade requests.
        /// </summary>
        public virtual DbSet<UserRequest>? UserRequests { get; set; }

        /// <summary>
        /// Login history for users
        /// </summary>
        public virtual DbSet<Login>? Logins { get; set; }

        /// <summary>
        /// Project users junction table (composite collaborators)
        /// </summary>
        public virtual DbSet<ProjectUser>? ProjectUsers { get; set; }

        /// <summary>
        /// User upgrade customers
        /// </summary>
        public virtual DbSet<Customer>? Customers { get; set; }

        /// <summary>
        /// Per-user JSON blobs (team, appearance, criteria assignments).
        /// </summary>
        public virtual DbSet<UserPreferences>? UserPreferences { get; set; }

        /// <summary>
        /// Gets or sets the collection of SSO configurations
        /// </summary>
        public virtual DbSet<SsoConfiguration>? SsoConfigurations { get; set; }

        /// <summary>
        /// Gets or sets the collection of projects in the application.
        /// </summary>
        public virtual DbSet<Project>? Projects { get; set; }

        /// <summary>
        /// Gets or sets the collection of all project attributes (templates, term names).
        /// </summary>
        public virtual DbSet<ProjectAttribute>? ProjectAttributes { get; set; }

        /// <summary>
        /// Gets or sets the collection of map layers in the application.
        /// </summary>
        public virtual DbSet<MapLayer>? MapLayers { get; set; }

        /// <summary>
        /// Gets or sets the collection of custom edit commands.
        /// </summary>
        public virtual DbSet<EditCommand>? CommandHistory { get; set; }

        /// <summary>
        /// Gets or sets the collection of decorations in the application.
        /// </summary>
        public virtual DbSet<Decoration>? Decorations { get; set; }

        /// <summary>
        /// Gets or sets the collection of background files in the application.
        /// </summary>
        public virtual DbSet<BackgroundFile>? BackgroundFiles { get; set; }

        /// <summary>
        /// Gets or sets the collection of drawings in the application.
        /// </summary>
        public virtual DbSet<Drawing>? Drawings { get; set; }

        /// <summary>
        /// Gets or sets the collection of todo items in the application.
        /// </summary>
        public virtual DbSet<TodoItem>? TodoItems { get; set; }

        /// <summary>
        /// Gets or sets the collection of project access requests in the application.
        /// </summary>
        public virtual DbSet<ProjectAccessRequest>? ProjectAccessRequests { get; set; }

        /// <summary>
        /// Gets or sets the collection of map features in the application.
        /// </summary>
        public virtual DbSet<MapFeature>? MapFeatures { get; set; }

        /// <summary>
        /// Gets or sets the collection of saved sheet layouts.
        /// </summary>
        public virtual DbSet<Layout>? Layouts { get; set; }

        /// <summary>
        /// Gets or sets the collection of feature categories in the application.
        /// </summary>
        public virtual DbSet<FeatureCat>? FeatureCats { get; set; }

        /// <summary>
        /// Gets or sets the collection of feature faces (both IBD and EBD) in the application.
        /// </summary>
        public virtual DbSet<FeatureFace>? FeatureFaces { get; set; }

        /// <summary>
        /// Gets or sets the collection of sited explosives in the application.
        /// </summary>
        public virtual DbSet<SitedExplosive>? SitedExplosives { get; set; }

        /// <summary>
        /// Gets or sets the collection of feature attributes in the application.
        /// </summary>
        public virtual DbSet<FeatureAttribute>? FeatureAttributes { get; set; }

        /// <summary>
        /// Gets or sets the collection of explosive attributes in the application.
        /// </summary>
        public virtual DbSet<ExplosiveAttribute>? ExplosiveAttributes { get; set; }

        /// <summary>
        /// Gets or sets the collection of feature relationships (PES-ES relationships) in the application.
        /// </summary>
        public virtual DbSet<FeatureRelationship>? FeatureRelationships { get; set; }

        /// <summary>
        /// Gets or sets the collection of operating lines in the application.
        /// </summary>
        public virtual DbSet<OperatingLine>? OperatingLines { get; set; }

        /// <summary>
        /// Gets or sets the collection of operating line cells in the application.
        /// </summary>
        public virtual DbSet<OperatingLineCell>? OperatingLineCells { get; set; }

        /// <summary>
        /// Gets or sets the collection of feature-to-operating-line assignments in the application.
        /// </summary>
        public virtual DbSet<FeatureOperatingLine>? FeatureOperatingLines { get; set; }

        /// <summary>
        /// Gets or sets the collection of relationship build run summaries in the application.
        /// </summary>
        public virtual DbSet<RelationshipBuildRun>? RelationshipBuildRuns { get; set; }

        /// <summary>
        /// Gets or sets the collection of relationship build conflict report entries in the application.
        /// </summary>
        public virtual DbSet<ConflictReportEntry>? ConflictReportEntries { get; set; }

        /// <summary>
        /// Gets or sets the collection of relationship build snapshots in the application.
        /// </summary>
        public virtual DbSet<RelationshipBuildSnapshot>? RelationshipBuildSnapshots { get; set; }

        /// <summary>
        /// Gets or sets the collection of analysis sets in the application.
        /// </summary>
        public virtual DbSet<AnalysisSet>? AnalysisSets { get; set; }

        /// <summary>
        /// Gets or sets the collection of analysis criteria configurations in the application.
        /// </summary>
        public virtual DbSet<AnalysisCriteria>? AnalysisCriteria { get; set; }

        /// <summary>
        /// Gets or sets the collection of analysis features in the application.
        /// </summary>
        public virtual DbSet<AnalysisFeature>? AnalysisFeatures { get; set; }

        /// <summary>
        /// Gets or sets the collection of analysis errors in the application.
        /// </summary>
        public virtual DbSet<AnalysisError>? AnalysisErrors { get; set; }

        /// <summary>
        /// Gets or sets the collection of PES encumberance ground measurement results in the application.
        /// </summary>
        public virtual DbSet<EncumberanceResult>? EncumberanceResults { get; set; }

        /// <summary>
        /// Gets or sets the collection of PES ES hazard ground measurement results in the application.
        /// </summary>
        public virtual DbSet<PesEsCalculationResult>? PesEsCalculationResults { get; set; }

        /// <summary>
        /// Gets or sets the collection of planning calculation results in the application.
        /// </summary>
        public virtual DbSet<PlanningCalculationResult>? PlanningCalculationResults { get; set; }

        // Placement analysis (mirrors plan-analysis tables; Project-scoped)
        public virtual DbSet<PlacementAnalysisSet>? PlacementAnalysisSets { get; set; }
        /// <summary>
        /// These sets hold placement trials. Their rows are separate from the plan's own features,
        /// faces and results.
        /// </summary>
        public virtual DbSet<PlacementFeature>? PlacementFeatures { get; set; }
        public virtual DbSet<PlacementFeatureCat>? PlacementFeatureCats { get; set; }
        public virtual DbSet<PlacementFeatureAttribute>? PlacementFeatureAttributes { get; set; }
        public virtual DbSet<PlacementSitedExplosive>? PlacementSitedExplosives { get; set; }
        public virtual DbSet<PlacementExplosiveAttribute>? PlacementExplosiveAttributes { get; set; }
        public virtual DbSet<PlacementFeatureFace>? PlacementFeatureFaces { get; set; }
        public virtual DbSet<PlacementFeatureOperatingLine>? PlacementFeatureOperatingLines { get; set; }
        public virtual DbSet<PlacementFeatureRelationship>? PlacementFeatureRelationships { get; set; }
        public virtual DbSet<PlacementCalculationResult>? PlacementCalculationResults { get; set; }

        /// <summary>
        /// Configure the model and entity relationships
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Base configuration runs first so that the mappings below override any defaults it
            // sets.
            base.OnModelCreating(modelBuilder);

            // Map the BaseMapId property to the integer primary key defined in the database
            modelBuilder.Entity<BaseMap>().Property(e => e.BaseMapId).ValueGeneratedNever();

            // Configure Base Map relationship with Project (many projects can use one base map)
            modelBuilder.Entity<Project>()
                .HasOne(p => p.Basemap);

            // Configure cascade delete for Project -> Decoration relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.Decorations)
                .WithOne(d => d.HostProject!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for Project -> Drawing relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.Drawings)
                .WithOne(d => d.HostProject!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for Project -> TodoItem relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.TodoItems)
                .WithOne(t => t.HostProject)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for Project -> EditCommand relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.CommandTree)
                .WithOne(c => c.HostProject!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure Last command relationship (can be null)
            modelBuilder.Entity<Project>()
                .HasOne<EditCommand>(p => p.LastCommand);

            // Configure cascade delete for AnalysisSet -> AnalysisCriteria relationship
            modelBuilder.Entity<AnalysisSet>()
                .HasMany(p => p.Criteria)
                .WithOne(c => c.AnalysisSet!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for AnalysisSet -> AnalysisFeature relationship
            modelBuilder.Entity<AnalysisSet>()
                .HasMany(p => p.Features)
                .WithOne(c => c.AnalysisSet!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for AnalysiFeature -> AnalysisError relationship
            modelBuilder.Entity<AnalysisFeature>()
                .HasMany(p => p.AnalysisErrors)
                .WithOne(c => c.Feature!)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<AnalysisFeature>()
                .HasMany(p => p.AnalysisErrors)
                .WithOne(c => c.Feature!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for AnalysisFeature -> EncumberanceResult relationship
            modelBuilder.Entity<AnalysisFeature>()
                .HasMany(p => p.EncumberanceResults)
                .WithOne(c => c.Feature!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for AnalysisFeature -> PesEsCalculationResult relationship
            modelBuilder.Entity<AnalysisFeature>()
                .HasMany(p => p.PesEsResults)
                .WithOne(c => c.Feature!)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure EncumberanceResult -> PesEsCalculationResult relationship
            modelBuilder.Entity<EncumberanceResult>()
                .HasMany(p => p.CalculationResults)
                .WithOne(c => c.Encumberance)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure FeatureFace -> PlanningCalculationResult relationship
            modelBuilder.Entity<FeatureFace>()
                .HasMany(p => p.PlanningCalculationResults)
                .WithOne(c => c.PesFace!)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure relationship from analysis feature from results to map feature
            modelBuilder.Entity<AnalysisFeature>()
                .HasOne<MapFeature>(c => c.Feature)
                .WithMany(p => p.AnalysisResults)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure relationship from encumberance results to pes feature
            modelBuilder.Entity<EncumberanceResult>()
                .HasOne<FeatureFace>(c => c.PesFace)
                .WithMany(P => P.EncumberancesAsPes)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure relationship from encumberance results to es feature
            modelBuilder.Entity<EncumberanceResult>()
                .HasOne<FeatureFace>(c => c.EsFace)
                .WithMany(P => P.EncumberancesAsEs)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure relationship from PesEs results to site hzd feature
            modelBuilder.Entity<PesEsCalculationResult>()
                .HasOne<SitedExplosive>(c => c.SitedHzd)
                .WithMany(p => p.PesEsCalculationResults)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure relationship from planning results to site hzd feature
            modelBuilder.Entity<PlanningCalculationResult>()
                .HasOne<SitedExplosive>(c => c.SitedHzd)
                .WithMany(p => p.PlanningCalculationResults)
                .OnDelete(DeleteBehavior.NoAction);


            // Configure ProjectUser relationship with User (multiple projects per user)
            modelBuilder.Entity<ProjectUser>()
                .HasOne(pu => pu.User)
                .WithMany(u => u.Projects)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure ProjectUser relationship with Project (multiple users per project)
            modelBuilder.Entity<ProjectUser>()
                .HasOne(pu => pu.Project)
                .WithMany(p => p.Users)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure unique index for ProjectUser to prevent duplicate user-project associations
            modelBuilder.Entity<ProjectUser>()
                .HasIndex(pu => new { pu.UserId, pu.ProjectId })
                .IsUnique()
                .HasDatabaseName("IX_ProjectUsers_UserId_ProjectId");

            // Configure cascade delete for BackgroundFile -> MapLayer relationship
            // When a map layer is deleted, all its background files should be deleted
            modelBuilder.Entity<BackgroundFile>()
                .HasOne(f => f.HostLayer)
                .WithMany(l => l.BackgroundFiles)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Configure relationship from Feature to HostLayer
            modelBuilder.Entity<MapFeature>()
                .HasOne(f => f.Layer)
                .WithMany(l => l.MapFeatures)
                .OnDelete(DeleteBehavior.Cascade); // If a maplayer is deleted, all the features must be deleted

            // Features are not deleted through their project. When a project is deleted they go
            // through Project -> MapLayer -> MapFeature instead. A feature whose layer does not
            // belong to the deleted project still references it and blocks the delete.
            modelBuilder.Entity<MapFeature>()
                .HasOne<Project>(f => f.HostProject)
                .WithMany(l => l.MapFeatures)
                .OnDelete(DeleteBehavior.NoAction);

            // Layout -> Project
            modelBuilder.Entity<Layout>()
                .HasOne<Project>(l => l.HostProject)
                .WithMany()
                .HasForeignKey(l => l.HostProjectId)
                .OnDelete(DeleteBehavior.Cascade);

            // MapFeature -> Layout. SetNull so deleting a Layout detaches its features.
            modelBuilder.Entity<MapFeature>()
                .HasOne<Layout>()
                .WithMany()
                .HasForeignKey(f => f.LayoutId)
                .OnDelete(DeleteBehavior.SetNull);

            // Configure relationships from feature relationships to PES and ES features
            modelBuilder.Entity<FeatureRelationship>()
                .HasOne<MapFeature>(r => r.Pes)
                .WithMany(f => f.RelationsAsPes)
                .OnDelete(DeleteBehavior.NoAction);

            // With NoAction on both ends, a MapFeature that appears as the PES or ES of any
            // relationship cannot be deleted until those relationship rows are removed.
            modelBuilder.Entity<FeatureRelationship>()
                .HasOne<MapFeature>(r => r.Es)
                .WithMany(f => f.RelationsAsEs)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure cascade delete for Project -> MapLayer relationship
            // When a project is deleted, all its map layers should be deleted
            modelBuilder.Entity<Project>()
                .HasMany(p => p.Layers)
                .WithOne(l => l.HostProject)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for Project -> ProjectAttribute relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.Attributes)
                .WithOne(a => a.HostProject)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure Project -> Feature relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.MapFeatures)
                .WithOne(l => l.HostProject)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure cascade delete for Project -> MapLayer relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.Layers)
                .WithOne(l => l.HostProject)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure cascade delete for Project -> ProjectAccessRequest relationship
            modelBuilder.Entity<Project>()
                .HasMany(p => p.AccessRequests)
                .WithOne(s => s.Project)
                .OnDelete(DeleteBehavior.Cascade);

            // Project.ShareToken: unique (null = not shared).
            modelBuilder.Entity<Project>()
                .HasIndex(p => p.ShareToken)
                .IsUnique();

            // Login history is deleted with the user.
            modelBuilder.Entity<User>()
                .HasMany(u => u.Logins)
                .WithOne(l => l.UserAccount)
                .OnDelete(DeleteBehavior.Cascade);

            // Deleting a Customer deletes its users. That in turn cascades to their logins,
            // project memberships, access requests and preference rows.
            modelBuilder.Entity<User>()
                .HasOne(u => u.Customer)
                .WithMany(c => c.Users)
                .OnDelete(DeleteBehavior.Cascade);

            // A user's access requests are deleted with the user.
            modelBuilder.Entity<User>()
                .HasMany(u => u.AccessRequests)
                .WithOne(r => r.User)
                .OnDelete(DeleteBehavior.Cascade);

            // Composite key (UserId, Section): one row per user per section.
            modelBuilder.Entity<UserPreferences>(entity =>
            {
                // The key is (UserId, Section), so there is one document per user per section.
                // Adding a second row for the same pair fails rather than appending.
                entity.HasKey(e => new { e.UserId, e.Section });
                entity.Property(e => e.Section).IsRequired().HasColumnType("text");
                entity.Property(e => e.Document).IsRequired().HasColumnType("text");
                // UpdatedAt is a concurrency token. A save whose original UpdatedAt no longer
                // matches the stored row updates nothing and raises a concurrency exception.
                // Writers must load the current row and set a new UpdatedAt on each change.
                entity.Property(e => e.UpdatedAt).IsConcurrencyToken();
                // Preference rows are deleted with their user.
                entity.HasOne<User>()
                    .WithMany()
                    .HasForeignKey(e => e.UserId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // SSO configurations
            modelBuilder.Entity<SsoConfiguration>(entity =>
            {
                // SSO settings must have these fields set. Names and ids are capped at 255
                // characters, and type fields at 50.
                entity.HasKey(e => e.Id);
                entity.Property(e => e.OrganizationName).IsRequired().HasMaxLength(255);
                entity.Property(e => e.SsoType).IsRequired().HasMaxLength(50);
                entity.Property(e => e.CloudType).IsRequired().HasMaxLength(50);
                entity.Property(e => e.TenantId).IsRequired().HasMaxLength(255);
                entity.Property(e => e.ClientId).IsRequired().HasMaxLength(255);
                entity.Property(e => e.EmailDomains).IsRequired();
                // Indexed so enabled configurations and configurations of one type can be filtered
                // without a full scan.
                entity.HasIndex(e => e.Enabled);
                entity.HasIndex(e => e.SsoType);
            });

            // Hosted imagery: owned by a customer, optionally linked to the uploading user.
            modelBuilder.Entity<HostedImagery>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.OriginalFileName).IsRequired().HasMaxLength(255);
                entity.Property(e => e.StoragePath).IsRequired().HasMaxLength(500);
                entity.Property(e => e.FailureReason).HasMaxLength(2000);
                // Imagery belongs to the customer and is deleted with it.
                entity.HasOne(e => e.Customer)
                    .WithMany()
                    .HasForeignKey(e => e.CustomerId)
                    .OnDelete(DeleteBehavior.Cascade);
                // The uploader link does not cascade. A user who uploaded imagery cannot be
                // deleted while that imagery exists, unless the imagery is removed first or goes
                // with its customer.
                entity.HasOne(e => e.UploadedBy)
                    .WithMany()
                    .HasForeignKey(e => e.UploadedByUserId)
                    .OnDelete(DeleteBehavior.NoAction);
                // Supports listing imagery per customer and filtering by processing status.
                entity.HasIndex(e => e.CustomerId);
                entity.HasIndex(e => e.Status);
            });

            // Planning analysis results (PlanningCalculationResult) — project-scoped.
            modelBuilder.Entity<PlanningCalculationResult>(entity =>
            {
                // This is an identity column: ids come from the database on insert.
                entity.ToTable("PlanningCalculationResults");
                entity.Property(e => e.Id).UseIdentityColumn();
                entity.Property(e => e.Name).HasMaxLength(30);
                // Result values are stored as text up to 20 characters, so numbers must be
                // formatted to fit. For example, "12345.678901234567890" is too long.
                entity.Property(e => e.Value).HasMaxLength(20);
                entity.Property(e => e.Units).HasMaxLength(10);
                entity.Property(e => e.ExposureType).HasMaxLength(10);
                entity.Property(e => e.PesAnalysisCode).HasMaxLength(10);
                entity.Property(e => e.EsAnalysisCode).HasMaxLength(10);
                entity.Property(e => e.GoverningCriteria).HasMaxLength(200);
                entity.Property(e => e.CriteriaVersion).HasMaxLength(10);
                entity.Property(e => e.DimensionText).HasMaxLength(120);
                // The plain "geometry" type accepts any geometry kind and SRID. No shape or
                // projection is enforced by the column.
                entity.Property(e => e.Shape).HasColumnType("geometry");
                entity.Property(e => e.DimensionLine).HasColumnType("geometry");
                entity.HasIndex(e => e.ProjectId);
                entity.HasIndex(e => e.PesId);
                // These links are configured without a cascade, so the provider default applies. A
                // required foreign key therefore cascades from the analysis feature and explosive.
                entity.HasOne<AnalysisFeature>(e => e.Feature)
                    .WithMany()
                    .HasForeignKey(e => e.FeatureId);
                entity.HasOne<SitedExplosive>(e => e.SitedHzd)
                    .WithMany()
                    .HasForeignKey(e => e.SitedHzdId);
            });

            // Pes/Es hazard calculation results (PesEsCalculationResult) — project-scoped.
            modelBuilder.Entity<PesEsCalculationResult>(entity =>
            {
                entity.ToTable("PesEsCalculationResults");
                entity.Property(e => e.Id).UseIdentityColumn();
                entity.Property(e => e.Name).HasMaxLength(30);
                entity.Property(e => e.Value).HasMaxLength(20);
                entity.Property(e => e.Units).HasMaxLength(10);
                entity.Property(e => e.ExposureType).HasMaxLength(10);
                entity.Property(e => e.PesAnalysisCode).HasMaxLength(10);
                entity.Property(e => e.EsAnalysisCode).HasMaxLength(10);
                entity.Property(e => e.GoverningCriteria).HasMaxLength(200);
                entity.Property(e => e.CriteriaVersion).HasMaxLength(10);
                entity.Property(e => e.DimensionText).HasMaxLength(120);
                entity.Property(e => e.Shape).HasColumnType("geometry");
                entity.Property(e => e.DimensionLine).HasColumnType("geometry");
                entity.HasIndex(e => e.ProjectId);
                entity.HasIndex(e => e.PesId);
                entity.HasOne<AnalysisFeature>(e => e.Feature)
                    .WithMany()
                    .HasForeignKey(e => e.FeatureId);
                entity.HasOne<SitedExplosive>(e => e.SitedHzd)
                    .WithMany()
                    .HasForeignKey(e => e.SitedHzdId);
            });

            // ------ Versionable entities ------
            modelBuilder.Entity<MapFeature>().ConfigureVersionableEntity();
            // Each entity listed here receives the shared versionable configuration. A new entity
            // that needs it must be added to this list.
            modelBuilder.Entity<Layout>().ConfigureVersionableEntity();
            modelBuilder.Entity<FeatureCat>().ConfigureVersionableEntity();
            modelBuilder.Entity<FeatureFace>().ConfigureVersionableEntity();
            modelBuilder.Entity<SitedExplosive>().ConfigureVersionableEntity();
            modelBuilder.Entity<FeatureAttribute>().ConfigureVersionableEntity();
            modelBuilder.Entity<ExplosiveAttribute>().ConfigureVersionableEntity();
            modelBuilder.Entity<Project>().ConfigureVersionableEntity();
            modelBuilder.Entity<ProjectAttribute>().ConfigureVersionableEntity();
            modelBuilder.Entity<MapLayer>().ConfigureVersionableEntity();
            modelBuilder.Entity<Decoration>().ConfigureVersionableEntity();
            modelBuilder.Entity<TodoItem>().ConfigureVersionableEntity();
            modelBuilder.Entity<OperatingLine>().ConfigureVersionableEntity();
            modelBuilder.Entity<OperatingLineCell>().ConfigureVersionableEntity();
            modelBuilder.Entity<FeatureOperatingLine>().ConfigureVersionableEntity();
            modelBuilder.Entity<RelationshipBuildRun>().ConfigureVersionableEntity();
            modelBuilder.Entity<ConflictReportEntry>().ConfigureVersionableEntity();
            modelBuilder.Entity<RelationshipBuildSnapshot>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementFeature>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementFeatureCat>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementFeatureAttribute>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementSitedExplosive>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementExplosiveAttribute>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementFeatureFace>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementFeatureOperatingLine>().ConfigureVersionableEntity();
            modelBuilder.Entity<PlacementFeatureRelationship>().ConfigureVersionableEntity();

            // Placement tables mirror the plan-analysis tables but hang off a project through a
            // set, not off map features.
            modelBuilder.Entity<PlacementAnalysisSet>(entity =>
            {
                entity.HasKey(e => e.Id);
                // Ids are never generated by the database. The caller must assign a unique Id
                // before adding a set, otherwise the insert uses the CLR default and collides on
                // the second row.
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.Name).IsRequired();
                // Stored as PostgreSQL jsonb, so the value must be valid JSON text and is
                // normalised by the server on write.
                entity.Property(e => e.PlacementRendererDef).HasColumnType("jsonb");
                // Deleting a project removes its placement sets, and through them their feature,
                // faces, explosives and results.
                entity.HasOne<Project>(e => e.HostProject)
                    .WithMany()
                    .HasForeignKey(e => e.HostProjectId)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasIndex(e => e.HostProjectId);
            });

            modelBuilder.Entity<PlacementFeature>(entity =>
            {
                // This is one-to-one. The feature holds the foreign key, and the unique index
                // below enforces at most one placement feature per set at the database level.
                entity.HasOne<PlacementAnalysisSet>(f => f.PlacementAnalysisSet)
                    .WithOne(s => s.PlacementFeature!)
                    .HasForeignKey<PlacementFeature>(f => f.PlacementAnalysisSetId)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasIndex(f => f.PlacementAnalysisSetId).IsUnique();
            });

            modelBuilder.Entity<PlacementFeatureCat>(entity =>
            {
                entity.HasOne<PlacementFeature>(c => c.HostFeature)
                    .WithMany(f => f.Cats)
                    .HasForeignKey(c => c.HostFeatureId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<PlacementFeatureAttribute>(entity =>
            {
                entity.HasOne<PlacementFeature>(a => a.HostFeature)
                    .WithMany(f => f.Attributes)
                    .HasForeignKey(a => a.HostFeatureId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<PlacementSitedExplosive>(entity =>
            {
                entity.HasOne<PlacementFeature>(e => e.PlacementFeature)
                    .WithMany(f => f.Explosives)
                    .HasForeignKey(e => e.PlacementFeatureId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<PlacementExplosiveAttribute>(entity =>
            {
                entity.HasOne<PlacementSitedExplosive>(a => a.HostExplosive)
                    .WithMany(e => e.Attributes)
                    .HasForeignKey(a => a.HostExplosiveId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<PlacementFeatureFace>(entity =>
            {
                entity.HasOne<PlacementFeature>(f => f.ParentFeature)
                    .WithMany(p => p.Faces)
                    .HasForeignKey(f => f.ParentFeatureId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<PlacementFeatureOperatingLine>(entity =>
            {
                entity.HasOne<PlacementFeature>(a => a.PlacementFeature)
                    .WithMany(f => f.OperatingLineAssignments)
                    .HasForeignKey(a => a.PlacementFeatureId)
                    .OnDelete(DeleteBehavior.Cascade);
                // An operating line cannot be deleted while any placement feature is assigned to
                // it. The cascade only runs from the placement feature side.
                entity.HasOne<OperatingLine>(a => a.OperatingLine)
                    .WithMany()
                    .HasForeignKey(a => a.OperatingLineId)
                    .OnDelete(DeleteBehavior.NoAction);
                // A placement feature can be assigned to a given operating line only once.
                entity.HasIndex(a => new { a.PlacementFeatureId, a.OperatingLineId }).IsUnique();
                entity.HasIndex(a => a.ProjectId);
            });

            modelBuilder.Entity<PlacementFeatureRelationship>(entity =>
            {
                entity.HasOne<PlacementFeature>(r => r.PlacementFeature)
                    .WithMany(f => f.Relationships)
                    .HasForeignKey(r => r.PlacementFeatureId)
                    .OnDelete(DeleteBehavior.Cascade);
                // The opposing feature is a real map feature. Deleting it is blocked while
                // placement relationships point at it.
                entity.HasOne<MapFeature>(r => r.OpposingFeature)
                    .WithMany()
                    .HasForeignKey(r => r.OpposingFeatureId)
                    .OnDelete(DeleteBehavior.NoAction);
                entity.HasIndex(r => r.BuildBatchId);
            });

            // Placement results. Mirrors PlanningCalculationResult / PesEsCalculationResult shape.
            modelBuilder.Entity<PlacementCalculationResult>(entity =>
            {
                entity.ToTable("PlacementCalculationResults");
                entity.Property(e => e.Id).UseIdentityColumn();
                // Text columns are length-limited. For example, a Value longer than 20 characters
                // fails on save rather than being truncated.
                entity.Property(e => e.Criteria).HasMaxLength(50);
                entity.Property(e => e.Name).HasMaxLength(30);
                entity.Property(e => e.Value).HasMaxLength(20);
                entity.Property(e => e.Units).HasMaxLength(10);
                entity.Property(e => e.ExposureType).HasMaxLength(10);
                entity.Property(e => e.GoverningCriteria).HasMaxLength(200);
                entity.Property(e => e.CriteriaVersion).HasMaxLength(10);
                entity.Property(e => e.DimensionText).HasMaxLength(120);
                entity.Property(e => e.Shape).HasColumnType("geometry");
                entity.Property(e => e.DimensionLine).HasColumnType("geometry");
                // Results are removed with their set, their placement face or their placement
                // explosive, whichever is deleted first.
                entity.HasOne<PlacementAnalysisSet>(e => e.PlacementAnalysisSet)
                    .WithMany(s => s.CalculationResults)
                    .HasForeignKey(e => e.PlacementAnalysisSetId)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne<PlacementFeatureFace>(e => e.PlacementFace)
                    .WithMany()
                    .HasForeignKey(e => e.PlacementFaceId)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne<PlacementSitedExplosive>(e => e.SitedExplosive)
                    .WithMany(es => es.CalculationResults)
                    .HasForeignKey(e => e.SitedExplosiveId)
                    .OnDelete(DeleteBehavior.Cascade);
                // References to real plan data (explosive, face, feature) do not cascade. Deleting
                // those rows is blocked while placement results refer to them.
                entity.HasOne<SitedExplosive>(e => e.OpposingSitedExplosive)
                    .WithMany()
                    .HasForeignKey(e => e.OpposingSitedExplosiveId)
                    .OnDelete(DeleteBehavior.NoAction);
                entity.HasOne<FeatureFace>(e => e.OpposingFace)
                    .WithMany()
                    .HasForeignKey(e => e.OpposingFaceId)
                    .OnDelete(DeleteBehavior.NoAction);
                entity.HasOne<MapFeature>(e => e.OpposingFeature)
                    .WithMany()
                    .HasForeignKey(e => e.OpposingFeatureId)
                    .OnDelete(DeleteBehavior.NoAction);
                entity.HasIndex(e => e.ProjectId);
                entity.HasIndex(e => e.PlacementAnalysisSetId);
                // This composite index also serves lookups on PlacementAnalysisSetId alone,
                // because that is its leading column.
                entity.HasIndex(e => new { e.PlacementAnalysisSetId, e.Criteria });
                entity.HasIndex(e => new { e.PlacementAnalysisSetId, e.OpposingFeatureId });
                entity.HasIndex(e => e.OpposingFeatureId);
            });

            modelBuilder.Entity<OperatingLine>(entity =>
            {
                entity.HasOne<Project>(l => l.Project)
                    .WithMany(p => p.OperatingLines)
                    .HasForeignKey(l => l.ProjectId)
                    .OnDelete(DeleteBehavior.Cascade);
                // Operating line names are unique within a project but may repeat across projects.
                entity.HasIndex(l => new { l.ProjectId, l.Name }).IsUnique();
            });

            modelBuilder.Entity<OperatingLineCell>(entity =>
            {
                entity.HasOne<OperatingLine>(c => c.FromOperatingLine)
                    .WithMany(l => l.CellsAsFrom)
                    .HasForeignKey(c => c.FromOperatingLineId)
                    .OnDelete(DeleteBehavior.Cascade);
                // Deleting a line cascades only to cells where it is the From side. A cell that
                // names it as the To side stays and blocks the delete until that cell is removed.
                entity.HasOne<OperatingLine>(c => c.ToOperatingLine)
                    .WithMany(l => l.CellsAsTo)
                    .HasForeignKey(c => c.ToOperatingLineId)
                    .OnDelete(DeleteBehavior.NoAction);
                // Together with the ordered-pair check, this allows one cell per unordered line
                // pair per Criteria value. A duplicate insert fails at the database.
                entity.HasIndex(c => new { c.FromOperatingLineId, c.ToOperatingLineId, c.Criteria })
                    .IsUnique();
                // The check constraint stores each pair of operating lines in one order only.
                // Lines 7 and 3 must be saved as From=3, To=7, so callers have to swap ids before
                // inserting. Equal ids pass, so a line can have a cell with itself.
                entity.ToTable(t =>
                    t.HasCheckConstraint("ck_operating_line_cell_ordered",
                        "\"FromOperatingLineId\" <= \"ToOperatingLineId\""));
            });

            modelBuilder.Entity<FeatureOperatingLine>(entity =>
            {
                entity.HasOne<OperatingLine>(a => a.OperatingLine)
                    .WithMany(l => l.FeatureAssignments)
                    .HasForeignKey(a => a.OperatingLineId)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne<MapFeature>(a => a.Feature)
                    .WithMany(f => f.OperatingLineAssignments)
                    .HasForeignKey(a => a.FeatureId)
                    .OnDelete(DeleteBehavior.Cascade);
                // A map feature can be assigned to a given operating line only once. Deleting
                // either side removes the assignment.
                entity.HasIndex(a => new { a.FeatureId, a.OperatingLineId }).IsUnique();
                entity.HasIndex(a => a.ProjectId);
            });

            modelBuilder.Entity<RelationshipBuildRun>(entity =>
            {
                // Deleting a project removes its build runs, and each run's conflict entries and
                // snapshots with it.
                entity.HasOne<Project>(r => r.Project)
                    .WithMany(p => p.BuildRuns)
                    .HasForeignKey(r => r.ProjectId)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasMany<ConflictReportEntry>(r => r.ConflictEntries)
                    .WithOne(c => c.BuildRun!)
                    .HasForeignKey(c => c.BuildRunId)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasMany<RelationshipBuildSnapshot>(r => r.Snapshots)
                    .WithOne(s => s.BuildRun!)
                    .HasForeignKey(s => s.BuildRunId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<RelationshipBuildSnapshot>(entity =>
            {
                entity.HasIndex(s => s.BuildRunId);
                // Indexed so snapshots can be found by the relationship they captured, without a
                // foreign key constraint on that id.
                entity.HasIndex(s => s.RelationshipId);
            });

            // FeatureRelationship extras
            modelBuilder.Entity<FeatureRelationship>(entity =>
            {
                entity.HasIndex(r => r.BuildBatchId);
                // This is a partial unique index. A PES/ES pair can have at most one relationship
                // whose Name is 'N', while rows with any other Name may repeat for the same pair.
                // The column name is double-quoted because PostgreSQL folds unquoted identifiers
                // to lower case.
                entity.HasIndex(r => new { r.PesId, r.EsId }).HasDatabaseName("IX_FeatureRelationships_Note").IsUnique().HasFilter("\"Name\" = 'N'");
                entity.HasIndex(r => r.PesId);
            });

            // MapFeature extras
            modelBuilder.Entity<MapFeature>(entity =>
            {
                // Updates never write AnalysisEditTimestamp. Only the value present when the row
                // is inserted reaches the database through this context, and later changes to the
                // property are silently dropped on save.
                entity.Property(e => e.AnalysisEditTimestamp).Metadata.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
                entity.Property(e => e.Shape).HasColumnType("geometry");
            });

            // FeatureFace geometry columns
            modelBuilder.Entity<FeatureFace>(entity =>
            {
                entity.Property(e => e.FaceShape).HasColumnType("geometry");
                entity.Property(e => e.CrownShape).HasColumnType("geometry");
                entity.Property(e => e.PesSearchZoneShape).HasColumnType("geometry");
                entity.Property(e => e.EsSearchZoneShape).HasColumnType("geometry");
            });

            // ------ Layout columns --------

            modelBuilder.Entity<Layout>()
                .Property(e => e.Kind)
                .IsRequired()
                .HasMaxLength(16);

            // Layout names are required and capped at 200 characters. Spec is required but has no
            // length limit.
            modelBuilder.Entity<Layout>()
                .Property(e => e.Name)
                .IsRequired()
                .HasMaxLength(Layout.NameMaxLength);

            modelBuilder.Entity<Layout>()
                .Property(e => e.Spec)
                .IsRequired();

            modelBuilder.Entity<Layout>()
                .HasIndex(e => e.HostProjectId);

            // TodoItem: index on HostProjectId
            modelBuilder.Entity<TodoItem>()
                .HasIndex(e => e.HostProjectId);

            // MapFeature host/layout indexes
            modelBuilder.Entity<MapFeature>()
                .HasIndex(e => e.HostProjectId);
            // Supports detaching or listing features by layout. Deleting a layout sets LayoutId to
            // null on its features.
            modelBuilder.Entity<MapFeature>()
                .HasIndex(e => e.LayoutId);

            // Geometry columns for calculation results and placement faces.
            modelBuilder.Entity<EncumberanceResult>()
                .Property(e => e.MeasurementLine).HasColumnType("geometry");
            modelBuilder.Entity<PesEsCalculationResult>()
                .Property(e => e.Shape).HasColumnType("geometry");
            modelBuilder.Entity<PesEsCalculationResult>()
                .Property(e => e.DimensionLine).HasColumnType("geometry");
            modelBuilder.Entity<PlanningCalculationResult>()
                .Property(e => e.Shape).HasColumnType("geometry");
            modelBuilder.Entity<PlanningCalculationResult>()
                .Property(e => e.DimensionLine).HasColumnType("geometry");
            modelBuilder.Entity<PlacementFeatureFace>()
                .Property(e => e.FaceShape).HasColumnType("geometry");
            modelBuilder.Entity<PlacementFeatureFace>()
                .Property(e => e.CrownShape).HasColumnType("geometry");
            modelBuilder.Entity<PlacementFeatureFace>()
                .Property(e => e.PesSearchZoneShape).HasColumnType("geometry");
            modelBuilder.Entity<PlacementFeatureFace>()
                .Property(e => e.EsSearchZoneShape).HasColumnType("geometry");

            // Result indexes on ProjectId
            modelBuilder.Entity<EncumberanceResult>().HasIndex(e => e.ProjectId);
            // These indexes support project-wide clearing and loading of results, which filter on
            // ProjectId rather than joining through features.
            modelBuilder.Entity<PesEsCalculationResult>().HasIndex(e => e.ProjectId);
            modelBuilder.Entity<PlanningCalculationResult>().HasIndex(e => e.ProjectId);
            modelBuilder.Entity<AnalysisError>().HasIndex(e => e.ProjectId);

            // Result indexes on PesId
            modelBuilder.Entity<EncumberanceResult>().HasIndex(e => e.PesId);
            // These indexes support fetching every result for one PES.
            modelBuilder.Entity<PesEsCalculationResult>().HasIndex(e => e.PesId);
            modelBuilder.Entity<PlanningCalculationResult>().HasIndex(e => e.PesId);
            modelBuilder.Entity<AnalysisError>().HasIndex(e => e.PesId);
        }

        /// <summary>
        /// This reconciles the BaseMaps table with the built-in reference list. Rows are matched by
        /// BaseMapId: missing ids are added, ids absent from the reference list are removed, and
        /// Name and DefaultUrl are overwritten on matches. Nothing is persisted until SaveChanges
        /// is called by the caller.
        /// </summary>
        public void SeedRefData()
        {
            // Hard sync reference maps with business layer
            var referenceService = new DefaultReferenceDataSource();

            // The list is materialised so the reference source is read once.
            var refMaps = referenceService.GetBaseMaps().ToList();

            // BaseMaps must be non-null here, because the null-forgiving operator does not guard
            // against a missing set. Ids are inserted as given, since BaseMapId is never
            // generated.
            EntitySetUtils<BaseMap, BaseMap, int>.SynchEntityLists(
                refMaps,
                BaseMaps!.ToList(),
                null,
                null,
                (r) => r.BaseMapId,
                (f) => f.BaseMapId,
                (m) => BaseMaps!.Remove(m),
                (i) =>
                {
                    // The same instance is returned as the tracked entity, so later edits to it
                    // are saved.
                    BaseMaps!.Add(i);
                    return i;
                },
                (r, f) =>
                {
                    // Only these two fields are kept in step. Any other BaseMap columns keep their
                    // stored values.
                    f.DefaultUrl = r.DefaultUrl;
                    f.Name = r.Name;
                }
            );
        }
    }
}
