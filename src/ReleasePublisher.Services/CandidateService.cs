/*
 * Turns inspected executable metadata into a publish candidate: it looks up the program
 * registration, parses a semantic version, generates the server filename and builds a validation
 * message. Embedded metadata comes first; identity is matched from the filename only when the
 * executable carries neither ProductName nor InternalName, and the version is read from the
 * filename only when the version field fails to parse. Blocking problems go into one list that
 * alone decides CanPublish, while use of a filename fallback only adds warnings shown after the
 * status text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ReleasePublisher.Models;

namespace ReleasePublisher.Services;

public sealed class CandidateService(ProgramRegistryService registry)
{
    public PublishCandidate Build(ExecutableMetadata metadata)
    {
        bool hasEmbeddedIdentity = !string.IsNullOrWhiteSpace(metadata.ProductName) || !string.IsNullOrWhiteSpace(metadata.InternalName);
        var registration = registry.Match(metadata);
        bool usedLegacyIdentity = false;
        // An executable that has a product or internal name but no registration is reported as
        // unregistered rather than matched by filename.
        if (registration is null && !hasEmbeddedIdentity)
        {
            registration = registry.MatchLegacyFilename(metadata.FileName);
            usedLegacyIdentity = registration is not null;
        }

        SemanticVersion? version;
        // ProductVersion is used whenever it is non-blank, so FileVersion is tried only when
        // ProductVersion is blank, not when it merely fails to parse.
        bool filenameOnlyVersion =
            !SemanticVersion.TryParse(!string.IsNullOrWhiteSpace(metadata.ProductVersion)
                ? metadata.ProductVersion
                : metadata.FileVersion,
                out version);
        bool usedFilenameVersion = false;
        if (filenameOnlyVersion)
        {
            // The extension is stripped before searching, and the extracted value replaces
            // version.
            usedFilenameVersion = SemanticVersion.TryExtractFromText(
                Path.GetFileNameWithoutExtension(metadata.FileName),
                out version);
        }

        var candidate = new PublishCandidate
        {
            Metadata = metadata,
            Registration = registration,
            Version = version,
            Channel = version?.Channel ?? "Unknown",
            UsesLegacyFallback = usedLegacyIdentity || usedFilenameVersion,
            DetectionSummary = usedLegacyIdentity && usedFilenameVersion
                ? "Legacy filename: program + version"
                : usedLegacyIdentity
                    ? "Legacy filename: program identity"
                    : usedFilenameVersion
                        ? "Embedded identity + filename version"
                        : "Embedded executable metadata"
        };

        var messages = new List<string>();
        var warnings = new List<string>();
        if (registration is null)
        {
            if (!hasEmbeddedIdentity)
                messages.Add("Program identity could not be determined. Register the program or use a filename that matches its registered ID/name.");
            else
                messages.Add("Program is not registered. Use Add Program after confirming the executable identity.");
        }

        if (version is null)
            messages.Add("No semantic version was found in ProductVersion/FileVersion or the filename. Use a version such as 3.1.0 or 3.2.0-beta.1.");

        // A registered program with a blank remote directory blocks publishing.
        if (registration is not null && string.IsNullOrWhiteSpace(registration.RemoteDirectory))
            messages.Add("Remote ProgramVersionsDB filesystem directory has not been configured for this program yet.");

        if (usedLegacyIdentity)
            warnings.Add("Legacy Python/PyInstaller fallback: program identity was matched from the filename because embedded ProductName/InternalName metadata is missing.");
        if (usedFilenameVersion)
            warnings.Add("Legacy fallback: version was parsed from the filename. Verify that the filename intentionally contains the correct release version before publishing.");

        // A filename is generated only when both registration and version are known; a template
        // error becomes a blocking message.
        if (registration is not null && version is not null)
        {
            if (TryGenerateFilename(registration, version, out string generatedFilename, out string filenameError))
                candidate.GeneratedFilename = generatedFilename;
            else
                messages.Add(filenameError);
        }

        // Warnings never block: a filename-matched, registered program with a valid version yields
        // Ready to publish. followed by WARNING: lines.
        candidate.CanPublish = messages.Count == 0;
        var displayMessages = new List<string>();
        if (messages.Count > 0)
            displayMessages.AddRange(messages);
        else
            displayMessages.Add("Ready to publish.");

        if (warnings.Count > 0)
            displayMessages.AddRange(warnings.Select(x => "WARNING: " + x));

        candidate.ValidationMessage = string.Join(Environment.NewLine, displayMessages);
        return candidate;
    }

    private static bool TryGenerateFilename(ProgramRegistration registration, SemanticVersion version, out string filename, out string error)
    {
        filename = "";
        error = "";
        string? template = registration.FilenameTemplate?.Trim();
        // With ProductName Tool and a version that prints as 3.1.0, the default template yields
        // Tool V3.1.0.exe.
        if (string.IsNullOrWhiteSpace(template))
            template = "{product} V{version}.exe";
        // Checked case-insensitively, so {VERSION} also passes.
        if (!template.Contains("{version}", StringComparison.OrdinalIgnoreCase))
        {
            error = "Server filename template must contain {version} so different releases cannot overwrite one another.";
            return false;
        }

        // Placeholders are replaced case-insensitively; unknown placeholders stay in the text
        // unchanged.
        string generated = template
            .Replace("{version}", version.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{product}", registration.ProductName, StringComparison.OrdinalIgnoreCase)
            .Replace("{id}", registration.Id, StringComparison.OrdinalIgnoreCase)
            .Replace("{prefix}", registration.FilenamePrefix, StringComparison.OrdinalIgnoreCase)
            .Replace("{channel}", version.Channel, StringComparison.OrdinalIgnoreCase)
            .Trim();

        // The check runs after trimming, so trailing spaces in the template do not defeat it.
        if (string.IsNullOrWhiteSpace(generated) || !generated.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            error = "Server filename template must produce an .exe filename.";
            return false;
        }

        // Comparing with Path.GetFileName rejects any directory part, and the character check
        // rejects characters the platform disallows in file names.
        if (!string.Equals(Path.GetFileName(generated), generated, StringComparison.Ordinal)
            || generated.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            error = "Server filename template produced an invalid filename. Do not include folders or invalid Windows filename characters.";
            return false;
        }

        filename = generated;
        return true;
    }
}
