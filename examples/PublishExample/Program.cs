// Publishes one release the way the app's window does: settings and password saved, the .exe
// inspected, its program matched (or added), the candidate built, the adjacent release notes
// taken, the file published over SFTP and the history appended.
using ReleasePublisher.Models;
using ReleasePublisher.Services;

if (args.Length != 6)
{
    Console.Error.WriteLine("usage: PublishExample <exe> <remote-directory> <sftp-host> <sftp-port> <sftp-user> <sftp-password>");
    return 2;
}
var (exePath, remoteDirectory, host, port, user, password) = (args[0], args[1], args[2], int.Parse(args[3]), args[4], args[5]);

var settings = new SettingsService();
settings.Save(new PublisherSettings { SftpHost = host, SftpPort = port, SftpUsername = user, UpdateChannel = settings.Current.UpdateChannel });
var credentials = new CredentialManagerService();
credentials.SavePassword(host, port, user, password);

var metadata = await new ExecutableInspectionService().InspectAsync(exePath);
var registry = new ProgramRegistryService();
var registration = registry.Match(metadata);
if (registration is null)
{
    // "Add Program": a registration made from the executable's own metadata.
    var name = string.IsNullOrWhiteSpace(metadata.ProductName) ? metadata.InternalName : metadata.ProductName;
    var id = string.Concat(name.Where(char.IsAsciiLetterOrDigit));
    registration = new ProgramRegistration
    {
        Id = id, ProductName = name, FilenamePrefix = id, FilenameTemplate = "{product} V{version}.exe",
        InternalNameAliases = [metadata.InternalName], ProductNameAliases = [metadata.ProductName],
    };
}
registration.RemoteDirectory = remoteDirectory;
registry.Upsert(registration);

var candidate = new CandidateService(registry).Build(metadata);
Console.WriteLine(candidate.ValidationMessage);
var notes = candidate.Version is null ? null : AdjacentReleaseNotesService.FindForExecutable(exePath, candidate.Version.ToString());
var result = await new SftpPublisherService(credentials).PublishAsync(candidate, settings.Current, notes?.Notes ?? "");
var history = new PublishHistoryService();
history.Append(candidate, result);
Console.WriteLine($"{result.Kind}: {result.Message} {result.RemotePath}");
var newest = history.LoadRecent(registry, 1)[0];
Console.WriteLine($"History: {newest.Timestamp:u} {newest.ProductName} {newest.Version} {newest.Result} {newest.RemotePath}");
return result.Kind is PublishResultKind.Uploaded or PublishResultKind.AlreadyPublished ? 0 : 1;
