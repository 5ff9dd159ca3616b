/*
 * Exercises the service's profile RPCs through the shared gRPC client from ServiceFixture. Each
 * test works under a name unique to its test instance and checks both the returned status integers
 * and the profile list or files the service leaves behind. A status of 0 means success; NotFound
 * and Internal are the two error values the tests expect. Dispose deletes every file in the
 * profiles folder whose name starts with that unique name, which also covers copies such as "name
 * (1)" and renamed "name-c", so later tests in the shared collection start clean.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;
using ZaltaVan.Core.Native;
using ZaltaVanGrpcAPI;

namespace ZaltaVan.App.Service.Tests;

[Collection("service")]
public class ProfileTests(ServiceFixture fixture) : IDisposable
{
    /// <summary>
    /// Values compared with the Status field of responses. Operations on a profile that does not
    /// exist expect NotFound, and refused or malformed requests expect Internal.
    /// </summary>
    private const int NotFound = unchecked((int)0xc00f0008);
    private const int Internal = unchecked((int)0xc00f0007);
    private const string Body = "# office\n[Interface]\nPrivateKey = aGVsbG8=\nAddress = 10.0.0.2/32\n\n[Peer]\nPublicKey = d29ybGQ=\nEndpoint = 192.0.2.1:51820\n";

    private readonly ZaltaVanGrpcApp.ZaltaVanGrpcAppClient _client = fixture.Client;
    /// <summary>
    /// Eight hex characters of a fresh Guid follow "t-", so the wildcard in Dispose matches only
    /// files created under this test's prefix.
    /// </summary>
    private readonly string _name = "t-" + Guid.NewGuid().ToString("N")[..8];

    private static string Folder => ApplicationEx.AppProfilesFolderPath;

    private List<string> List() => _client.RpcGetProfileList(new Empty()).List.ToList();

    private int Save(string name, string body = Body) =>
        _client.RpcSetProfile(new RpcSetProfileRequest { Profile = name, ProfileBody = body }).Status;

    private int Import(string name, string body = Body) =>
        _client.RpcImportProfile(new RpcImportProfileRequest { Profile = name, ProfileBody = body }).Status;

    private RpcGetProfileResponse Read(string name) => _client.RpcGetProfile(new RpcGetProfileRequest { Profile = name });

    public void Dispose()
    {
        // The folder may not exist when a test created no file. The empty collection then skips
        // the loop instead of letting GetFiles throw.
        foreach (var file in Directory.Exists(Folder) ? Directory.GetFiles(Folder, _name + "*") : [])
            File.Delete(file);
    }

    [Fact]
    public void SavedProfileIsListedReadExportedAndSavesAgain()
    {
        Assert.Equal(0, Save(_name));
        Assert.Contains(_name, List());

        var read = Read(_name);
        Assert.Equal(0, read.Status);
        Assert.Contains("[Peer]", read.ProfileBody);
        Assert.Contains("PrivateKey = aGVsbG8=", read.ProfileBody);
        // Export takes the same request type as Get and must return identical text.
        Assert.Equal(read.ProfileBody, _client.RpcExportProfile(new RpcGetProfileRequest { Profile = _name }).ProfileBody);
        // The written text parses again, and a save replaces the file.
        Assert.Equal(0, Save(_name, read.ProfileBody.Replace("10.0.0.2", "10.0.0.3")));
        Assert.Contains("10.0.0.3", Read(_name).ProfileBody);
    }

    [Fact]
    public void ImportAddsANewProfileAndRefusesATakenName()
    {
        Assert.Equal(0, Import(_name));
        Assert.Contains(_name, List());

        var again = _client.RpcImportProfile(new RpcImportProfileRequest { Profile = _name, ProfileBody = "[Interface]\nAddress = 1.1.1.1\n" });
        Assert.Equal(Internal, again.Status);
        Assert.Contains("already exists", again.Message);
        Assert.Contains("10.0.0.2", Read(_name).ProfileBody);
    }

    [Fact]
    public void DuplicateTakesTheFirstFreeNumber()
    {
        Assert.Equal(0, Save(_name));
        var request = new RpcDuplicateProfileRequest { Profile = _name };

        Assert.Equal(0, _client.RpcDuplicateProfile(request).Status);
        Assert.Equal(0, _client.RpcDuplicateProfile(request).Status);

        // The first duplicate takes (1), and the second takes (2) because (1) is already taken by
        // then. Assert.Equal on the sequence also checks the order in which List returns the
        // names.
        Assert.Equal([_name, _name + " (1)", _name + " (2)"], List().Where(n => n.StartsWith(_name)));
        // The second copy carries the source body unchanged.
        Assert.Equal(Read(_name).ProfileBody, Read(_name + " (2)").ProfileBody);
    }

    [Fact]
    public void RenameMovesTheProfileAndRefusesATakenName()
    {
        Assert.Equal(0, Save(_name));
        Assert.Equal(0, Save(_name + "-b"));

        var taken = _client.RpcRenameProfile(new RpcRenameProfileRequest { Profile = _name, NewName = _name + "-b" });
        // Renaming onto the existing "-b" profile is refused. The later rename to "-c" succeeds,
        // which shows the source stayed in place.
        Assert.Equal(Internal, taken.Status);

        Assert.Equal(0, _client.RpcRenameProfile(new RpcRenameProfileRequest { Profile = _name, NewName = _name + "-c" }).Status);
        var list = List();
        Assert.DoesNotContain(_name, list);
        Assert.Contains(_name + "-c", list);
    }

    [Fact]
    public void RemoveDeletesTheProfile()
    {
        Assert.Equal(0, Save(_name));

        Assert.Equal(0, _client.RpcRemoveProfile(new RpcRemoveProfileRequest { Profile = _name }).Status);
        Assert.DoesNotContain(_name, List());
        // Besides the list, the .conf file named after the profile must be gone from disk.
        Assert.False(File.Exists(Path.Combine(Folder, _name + ".conf")));
    }

    [Fact]
    public void AMissingProfileAnswersNotFound()
    {
        // No Save runs first, so the unique name exists nowhere and each of these operations
        // answers NotFound.
        Assert.Equal(NotFound, Read(_name).Status);
        Assert.Equal(NotFound, _client.RpcExportProfile(new RpcGetProfileRequest { Profile = _name }).Status);
        Assert.Equal(NotFound, _client.RpcDuplicateProfile(new RpcDuplicateProfileRequest { Profile = _name }).Status);
        Assert.Equal(NotFound, _client.RpcRenameProfile(new RpcRenameProfileRequest { Profile = _name, NewName = _name + "-b" }).Status);
        Assert.Equal(NotFound, _client.RpcRemoveProfile(new RpcRemoveProfileRequest { Profile = _name }).Status);
    }

    [Theory]
    [InlineData("Address = 10.0.0.2/32\n[Interface]\n")]
    [InlineData("[Interface]\nAddress 10.0.0.2/32\n")]
    [InlineData("[Peer]\nPublicKey = d29ybGQ=\n")]
    public void ABodyThatIsNoProfileIsRefused(string body)
    {
        Assert.Equal(Internal, Save(_name, body));
        Assert.Equal(Internal, Import(_name, body));
        // Neither the failed save nor the failed import may leave a listed profile behind.
        Assert.DoesNotContain(_name, List());
    }

    [Fact]
    public void APathLikeNameReachesNoFileOutsideTheFolder()
    {
        Directory.CreateDirectory(Folder);
        // The file sits one level above the profiles folder, named as "../" plus the unique name
        // would resolve to with .conf appended.
        var outside = Path.Combine(Folder, "..", _name + ".conf");
        File.WriteAllText(outside, Body);
        try
        {
            Assert.Equal(Internal, Read("../" + _name).Status);
            Assert.Equal(Internal, _client.RpcRemoveProfile(new RpcRemoveProfileRequest { Profile = "../" + _name }).Status);
            // The file outside the folder survives the refused remove.
            Assert.True(File.Exists(outside));

            Assert.Equal(Internal, Save("../" + _name + "x"));
            // The refused save created no file above the folder either.
            Assert.False(File.Exists(Path.Combine(Folder, "..", _name + "x.conf")));
        }
        finally
        {
            // Deleted here because Dispose only searches inside the profiles folder.
            File.Delete(outside);
        }
    }

    [Fact]
    public void AProhibitSettingRefusesItsJob()
    {
        Assert.Equal(0, Save(_name));
        // The setting is saved now and restored when restore is disposed at the end of the method.
        // This refusal arrives as an RpcException with PermissionDenied rather than as a status
        // field.
        using var restore = ServiceFixture.Setting(s => s.ProhibitProfileDeletion = true);

        var error = Assert.Throws<RpcException>(() => _client.RpcRemoveProfile(new RpcRemoveProfileRequest { Profile = _name }));
        Assert.Equal(StatusCode.PermissionDenied, error.StatusCode);
        Assert.Contains(_name, List());
    }
}
