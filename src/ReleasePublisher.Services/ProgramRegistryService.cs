/*
 * Keeps the list of program registrations, persisted as JSON in the registry file, and uses it to
 * work out which registered program an executable belongs to. The constructor loads the list, with
 * SeedPrograms supplying three defaults, then runs the migration pass. That pass fills in aliases,
 * prefixes and filename templates, folds the legacy publisher record into the current one, and
 * re-sorts by product name. Match and MatchLegacyFilename resolve an executable to an enabled
 * registration, using its metadata names or its filename stem. Upsert, Remove and Save write to
 * disk at once. Programs is replaced by a new sorted list on each migration and Upsert, so a
 * reference held from before goes stale.
 */
using ReleasePublisher.Models;
using System.Text.RegularExpressions;

namespace ReleasePublisher.Services;
public sealed class ProgramRegistryService
{
    private const string ReleasePublisherId = "ReleasePublisher";
    private const string ReleasePublisherName = "Release Publisher";
    private const string ReleasePublisherUrl = "https://files.publisher-downloads.example/downloads/ProgramVersionsDB/ReleasePublisher/";
    private const string ReleasePublisherRemote = "/mnt/user/appdata/webserver-php8.4/html/downloads/ProgramVersionsDB/ReleasePublisher";

    public List<ProgramRegistration> Programs { get; private set; }

    public ProgramRegistryService()
    {
        Programs = JsonStore.LoadOrDefault(AppPaths.RegistryFile, SeedPrograms);
        var migrated = MigrateRegistrations();
        // Saves when the file is absent so the seeded defaults reach disk, or when migration
        // altered any registration.
        if (!File.Exists(AppPaths.RegistryFile) || migrated) Save();
    }

    private static List<ProgramRegistration> SeedPrograms() => [
        new() { Id = "MFUU", ProductName = "Ollies FIKA Unified Updater", FilenamePrefix = "MFUU",
            FilenameTemplate = "{product} V{version}.exe", PublicVersionUrl = "https://files.publisher-downloads.example/downloads/ProgramVersionsDB/MFUU/",
            RemoteDirectory = "", InternalNameAliases = ["MFUU", "Ollies FIKA Unified Updater"],
            ProductNameAliases = ["Ollies FIKA Unified Updater", "Ollie's FIKA Unified Updater"] },
        new() { Id = "ERMD", ProductName = "Elden Ring Modpack Downloader", FilenamePrefix = "ERMD",
            FilenameTemplate = "{product} V{version}.exe", PublicVersionUrl = "https://files.publisher-downloads.example/downloads/ProgramVersionsDB/ERMD/",
            RemoteDirectory = "", InternalNameAliases = ["ERMD", "ERMD2"],
            ProductNameAliases = ["ERMD", "ERMD 2", "Elden Ring Modpack Downloader", "Elden Ring Modpack Downloader 2"] },
        CreateReleasePublisherRegistration()
    ];

    private static ProgramRegistration CreateReleasePublisherRegistration() => new()
    {
        Id = ReleasePublisherId,
        ProductName = ReleasePublisherName,
        FilenamePrefix = ReleasePublisherId,
        FilenameTemplate = "{product} V{version}.exe",
        PublicVersionUrl = ReleasePublisherUrl,
        RemoteDirectory = ReleasePublisherRemote,
        InternalNameAliases = [ReleasePublisherId, ReleasePublisherName, "SYRETIAProgramPublisher", "SYRETIA Program Publisher"],
        ProductNameAliases = [ReleasePublisherName, "SYRETIA Program Publisher"]
    };

    /// <summary>
    /// Returns true when any stored value was rewritten, which tells the constructor to save. Null
    /// alias lists become empty lists so later Contains and Add calls work, but that alone does not
    /// count as a change.
    /// </summary>
    private bool MigrateRegistrations()
    {
        var changed = false;
        foreach (var registration in Programs.ToList())
        {
            registration.InternalNameAliases ??= [];
            registration.ProductNameAliases ??= [];
            // A blank prefix falls back to the Id, because the legacy template check below is
            // built from the prefix.
            if (string.IsNullOrWhiteSpace(registration.FilenamePrefix))
            {
                registration.FilenamePrefix = registration.Id;
                changed = true;
            }

            if (string.Equals(registration.Id, "MFUU", StringComparison.OrdinalIgnoreCase))
            {
                // A product name holding a version, e.g. one ending in a version number, is reset
                // to the canonical name so matching does not depend on one release.
                if (SemanticVersion.TryExtractFromText(registration.ProductName, out _))
                {
                    registration.ProductName = "Ollies FIKA Unified Updater";
                    changed = true;
                }
                changed |= AddMissing(registration.InternalNameAliases, "MFUU");
                changed |= AddMissing(registration.InternalNameAliases, "Ollies FIKA Unified Updater");
                changed |= AddMissing(registration.ProductNameAliases, "Ollies FIKA Unified Updater");
                changed |= AddMissing(registration.ProductNameAliases, "Ollie's FIKA Unified Updater");
            }
            else if (string.Equals(registration.Id, "ERMD", StringComparison.OrdinalIgnoreCase))
            {
                // Any other product name is kept as a product alias before being overwritten, so
                // executables stamped with it still match.
                if (!string.Equals(registration.ProductName, "Elden Ring Modpack Downloader", StringComparison.Ordinal))
                {
                    changed |= AddMissing(registration.ProductNameAliases, registration.ProductName);
                    registration.ProductName = "Elden Ring Modpack Downloader";
                    changed = true;
                }
                changed |= AddMissing(registration.InternalNameAliases, "ERMD");
                changed |= AddMissing(registration.InternalNameAliases, "ERMD2");
                changed |= AddMissing(registration.ProductNameAliases, "ERMD");
                changed |= AddMissing(registration.ProductNameAliases, "ERMD 2");
                changed |= AddMissing(registration.ProductNameAliases, "Elden Ring Modpack Downloader");
                changed |= AddMissing(registration.ProductNameAliases, "Elden Ring Modpack Downloader 2");
            }

            // Detects the old template form built from the prefix, e.g. prefix "ERMD" with
            // template "ermd_v{version}.exe", compared ignoring case.
            var usesLegacyRelativeTemplate = string.Equals(registration.FilenameTemplate,
                registration.FilenamePrefix + "_v{version}.exe", StringComparison.OrdinalIgnoreCase);
            var renameProgram = string.Equals(registration.Id, "MFUU", StringComparison.OrdinalIgnoreCase)
                || string.Equals(registration.Id, "ERMD", StringComparison.OrdinalIgnoreCase);
            // The template is reset when it is blank or in the legacy form. For MFUU and ERMD it
            // is also reset whenever it differs from the product template, even if it is custom.
            if (string.IsNullOrWhiteSpace(registration.FilenameTemplate) || usesLegacyRelativeTemplate
                || (renameProgram && !string.Equals(registration.FilenameTemplate, "{product} V{version}.exe", StringComparison.Ordinal)))
            {
                registration.FilenameTemplate = "{product} V{version}.exe";
                changed = true;
            }
        }

        // Runs after the loop, so the publisher record it creates or removes is not visited by the
        // per-registration fixes above.
        changed |= MigratePublisherRegistration();

        // Sorting by product name sets the order in which Match and MatchLegacyFilename return
        // their first hit.
        Programs = Programs.OrderBy(x => x.ProductName).ToList();
        return changed;
    }

    /// <summary>
    /// Handles three cases. With no current record, it builds one from the defaults, copying
    /// Enabled, the paths and any extra aliases from the legacy record if present, and always
    /// reports a change. With both present, it fills blank paths from the legacy record, merges
    /// aliases and drops the legacy entry. In every case with a current record it then forces the
    /// canonical name, prefix, template, renamed paths and aliases.
    /// </summary>
    private bool MigratePublisherRegistration()
    {
        var current = FindById(ReleasePublisherId);
        var old = FindById("SYRETIAProgramPublisher");
        if (current is null)
        {
            current = CreateReleasePublisherRegistration();
            if (old is not null)
            {
                current.Enabled = old.Enabled;
                current.RemoteDirectory = MigratePublisherPath(old.RemoteDirectory, ReleasePublisherRemote);
                current.PublicVersionUrl = MigratePublisherPath(old.PublicVersionUrl, ReleasePublisherUrl);
                current.InternalNameAliases.AddRange(old.InternalNameAliases
                    .Where(x => !current.InternalNameAliases.Contains(x, StringComparer.OrdinalIgnoreCase)));
                current.ProductNameAliases.AddRange(old.ProductNameAliases
                    .Where(x => !current.ProductNameAliases.Contains(x, StringComparer.OrdinalIgnoreCase)));
                Programs.Remove(old);
            }
            Programs.Add(current);
            return true;
        }

        var changed = false;
        if (old is not null && !ReferenceEquals(old, current))
        {
            if (string.IsNullOrWhiteSpace(current.RemoteDirectory))
                current.RemoteDirectory = MigratePublisherPath(old.RemoteDirectory, ReleasePublisherRemote);
            if (string.IsNullOrWhiteSpace(current.PublicVersionUrl))
                current.PublicVersionUrl = MigratePublisherPath(old.PublicVersionUrl, ReleasePublisherUrl);
            current.InternalNameAliases.AddRange(old.InternalNameAliases
                .Where(x => !current.InternalNameAliases.Contains(x, StringComparer.OrdinalIgnoreCase)));
            current.ProductNameAliases.AddRange(old.ProductNameAliases
                .Where(x => !current.ProductNameAliases.Contains(x, StringComparer.OrdinalIgnoreCase)));
            Programs.Remove(old);
            changed = true;
        }

        if (!string.Equals(current.ProductName, ReleasePublisherName, StringComparison.Ordinal))
        {
            current.ProductName = ReleasePublisherName;
            changed = true;
        }
        if (!string.Equals(current.FilenamePrefix, ReleasePublisherId, StringComparison.Ordinal))
        {
            current.FilenamePrefix = ReleasePublisherId;
            changed = true;
        }
        if (!string.Equals(current.FilenameTemplate, "{product} V{version}.exe", StringComparison.Ordinal))
        {
            current.FilenameTemplate = "{product} V{version}.exe";
            changed = true;
        }
        // Blank values become the default, and a trailing legacy segment is renamed. Because the
        // value is trimmed, a whitespace-padded path also counts as a change.
        var remote = MigratePublisherPath(current.RemoteDirectory, ReleasePublisherRemote);
        if (!string.Equals(remote, current.RemoteDirectory, StringComparison.Ordinal))
        {
            current.RemoteDirectory = remote;
            changed = true;
        }
        var url = MigratePublisherPath(current.PublicVersionUrl, ReleasePublisherUrl);
        if (!string.Equals(url, current.PublicVersionUrl, StringComparison.Ordinal))
        {
            current.PublicVersionUrl = url;
            changed = true;
        }
        changed |= AddMissing(current.InternalNameAliases, ReleasePublisherId);
        changed |= AddMissing(current.InternalNameAliases, ReleasePublisherName);
        changed |= AddMissing(current.InternalNameAliases, "SYRETIAProgramPublisher");
        changed |= AddMissing(current.InternalNameAliases, "SYRETIA Program Publisher");
        changed |= AddMissing(current.ProductNameAliases, ReleasePublisherName);
        changed |= AddMissing(current.ProductNameAliases, "SYRETIA Program Publisher");
        return changed;
    }

    /// <summary>
    /// Blank values take the fallback; otherwise only a trailing old-id segment, with or without
    /// one closing slash, is renamed. For example ".../ProgramVersionsDB/SYRETIAProgramPublisher/"
    /// becomes ".../ProgramVersionsDB/ReleasePublisher/".
    /// </summary>
    private static string MigratePublisherPath(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value)
            ? fallback
            : Regex.Replace(value.Trim(), @"SYRETIAProgramPublisher(?=/?$)", ReleasePublisherId,
                RegexOptions.IgnoreCase);

    /// <summary>
    /// Compares ignoring case, so "ermd" already present blocks adding "ERMD". Returns true only
    /// when something was appended, which feeds the changed flags.
    /// </summary>
    private static bool AddMissing(List<string> values, string value)
    {
        if (values.Contains(value, StringComparer.OrdinalIgnoreCase)) return false;
        values.Add(value);
        return true;
    }

    /// <summary>
    /// Returns the first enabled registration, in product-name order, where the Id or an internal
    /// alias equals the metadata InternalName, or the product name or a product alias equals its
    /// ProductName. Same trims and ignores case, and a blank value never matches, so empty metadata
    /// fields match nothing.
    /// </summary>
    public ProgramRegistration? Match(ExecutableMetadata metadata) => Programs.FirstOrDefault(p => p.Enabled
        && (Same(p.Id, metadata.InternalName)
            || p.InternalNameAliases.Any(x => Same(x, metadata.InternalName))
            || Same(p.ProductName, metadata.ProductName)
            || p.ProductNameAliases.Any(x => Same(x, metadata.ProductName))));

    /// <summary>
    /// Fallback for files without usable metadata: the version token is stripped from both the stem
    /// and every registered name, then both are reduced by NormalizeName. For example, a stem of
    /// "Release Publisher" and the name "ReleasePublisher" both become "releasepublisher".
    /// </summary>
    public ProgramRegistration? MatchLegacyFilename(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        stem = SemanticVersion.RemoveVersionToken(stem);
        var normalizedStem = NormalizeName(stem);
        // A stem with no letters or digits left returns null rather than matching a registration
        // whose normalized name is also empty.
        if (string.IsNullOrWhiteSpace(normalizedStem)) return null;
        return Programs.FirstOrDefault(p => p.Enabled && EnumerateNames(p).Any(name =>
            NormalizeName(SemanticVersion.RemoveVersionToken(name)) == normalizedStem));
    }

    private static IEnumerable<string> EnumerateNames(ProgramRegistration p)
    {
        yield return p.Id;
        yield return p.ProductName;
        yield return p.FilenamePrefix;
        foreach (var name in p.InternalNameAliases) yield return name;
        foreach (var name in p.ProductNameAliases) yield return name;
    }

    /// <summary>
    /// A blank id returns null, and the id is trimmed before a case-insensitive compare.
    /// </summary>
    public ProgramRegistration? FindById(string id) => Programs.FirstOrDefault(x =>
        !string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool Remove(string id)
    {
        // Unlike FindById, the id is not trimmed here. Every registration with that Id is removed,
        // and the file is saved only if at least one was removed.
        var removed = Programs.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed) Save();
        return removed;
    }

    public void Upsert(ProgramRegistration registration)
    {
        // Replaces the entry whose Id matches ignoring case, keeping the passed object rather than
        // merging fields. Otherwise it appends, then re-sorts and saves.
        var i = Programs.FindIndex(x => string.Equals(x.Id, registration.Id, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Programs[i] = registration;
        else Programs.Add(registration);
        Programs = Programs.OrderBy(x => x.ProductName).ToList();
        Save();
    }

    public void Save() => JsonStore.SaveAtomic(AppPaths.RegistryFile, Programs);
    /// <summary>
    /// Drops every run of characters outside ASCII letters and digits and lowercases the rest; null
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeName(string? value) => Regex.Replace(value ?? "", "[^A-Za-z0-9]+", "").ToLowerInvariant();
    private static bool Same(string left, string right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
        && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}
