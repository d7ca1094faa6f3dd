using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Theater.Windows.Licensing;
using Theater.Windows.Models;
using Xunit;

namespace Theater.Tests;

// No test here signs anything: no key in this source may make a licence pass, so every path
// below ends in Demo.
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("theater-license-").FullName;
    private readonly Storage storage = new();
    private readonly Device device = new();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// With no keys given, the shipped IssuerKeys are used. The tests assert that this set is
    /// empty.
    /// </summary>
    private LicenseAccess Access(IReadOnlyDictionary<string, byte[]>? keys = null) =>
        new(device, storage, keys ?? LicenseFormat.IssuerKeys);

    /// <summary>
    /// System.Text.Json writes the byte[] payload as base64 inside the envelope. No signature is
    /// ever computed, and a null bindingLength drops the binding.
    /// </summary>
    private static byte[] Licence(string product = LicenseFormat.Product, string key = "issuer", int? bindingLength = 32) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = LicenseFormat.Version, product, entitlement = LicenseFormat.Entitlement,
                bindingScheme = LicenseFormat.BindingScheme, binding = bindingLength is int length ? new byte[length] : null,
            }),
            key,
            signature = new byte[64],
        });

    private static void Refused(LicenseError error, Action action) =>
        Assert.Equal(error, Assert.Throws<LicenseException>(action).Error);

    /// <summary>
    /// Every layer of damage must map to Malformed and never to a later error. The cases run from
    /// text that is not JSON, through a JSON null and a missing signature, to payloads that do not
    /// decode.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("""{"payload":"e30=","key":"issuer"}""")]
    [InlineData("""{"payload":"bm90IGpzb24=","key":"issuer","signature":"AA=="}""")]
    [InlineData("""{"payload":"!!","key":"issuer","signature":"AA=="}""")]
    public void VerifyRefusesDamagedFilesAsMalformed(string text) =>
        Refused(LicenseError.Malformed, () => LicenseFormat.Verify(Encoding.UTF8.GetBytes(text), LicenseFormat.IssuerKeys));

    /// <summary>
    /// Verify runs against the empty shipped key set here, so it would report Configuration if
    /// product and binding were not checked first.
    /// </summary>
    [Fact]
    public void VerifyRefusesForeignProductsAndBindingsBeforeLookingAtKeys()
    {
        Refused(LicenseError.Unsupported, () => LicenseFormat.Verify(Licence(product: "Other"), LicenseFormat.IssuerKeys));
        Refused(LicenseError.Unsupported, () => LicenseFormat.Verify(Licence(bindingLength: null), LicenseFormat.IssuerKeys));
    }

    [Fact]
    public void VerifyWithTheShippedEmptyKeySetIsAConfigurationError()
    {
        // The next expectation rests on this. Once keys ship, the result of the check would
        // change.
        Assert.Empty(LicenseFormat.IssuerKeys);
        Refused(LicenseError.Configuration, () => LicenseFormat.Verify(Licence(), LicenseFormat.IssuerKeys));
    }

    [Fact]
    public void VerifyRefusesUnknownKeyNamesAndSignaturesTheKeyDidNotMake()
    {
        // A real key under the name "issuer" gets past the configuration check. An unknown key
        // name and a signature this key never made must then both fail as Signature.
        using var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = new Dictionary<string, byte[]> { ["issuer"] = throwaway.ExportSubjectPublicKeyInfo() };

        Refused(LicenseError.Signature, () => LicenseFormat.Verify(Licence(key: "other"), keys));
        Refused(LicenseError.Signature, () => LicenseFormat.Verify(Licence(), keys));
    }

    [Fact]
    public void DemoRefusesProjectSaves()
    {
        var access = Access();
        // With nothing stored, Restore leaves the access in Demo.
        access.Restore();

        Assert.Equal(AccessState.Demo, access.State);
        Assert.Equal("demoSaveBlocked", Assert.Throws<DemoRestrictionException>(access.RequireProjectSave).TextKey);
    }

    [Fact]
    public void ActivateRefusesMalformedAndUnsignedDataWithoutSaving()
    {
        var access = Access();

        // Both refusals must fail before anything is saved or any device proof is asked for.
        Refused(LicenseError.Malformed, () => access.Activate([1, 2, 3]));
        Refused(LicenseError.Configuration, () => access.Activate(Licence()));
        Assert.Equal(AccessState.Demo, access.State);
        Assert.Equal(0, storage.Saves);
        Assert.Equal(0, device.Proofs);
    }

    [Fact]
    public void ControllerImportRefusalsSetTheErrorKeyAndRaiseChanged()
    {
        var controller = new LicenseController(Access());
        var changes = 0;
        controller.Changed += () => changes++;
        var damaged = Path.Combine(folder, "damaged.theaterlicense");
        File.WriteAllText(damaged, "{");
        var unsigned = Path.Combine(folder, "unsigned.theaterlicense");
        File.WriteAllBytes(unsigned, Licence());

        // Each refusal maps to "licenseError" followed by the error name. A missing file counts as
        // Storage.
        Assert.False(controller.Import(damaged));
        Assert.Equal("licenseErrorMalformed", controller.ErrorKey);
        Assert.False(controller.Import(unsigned));
        Assert.Equal("licenseErrorConfiguration", controller.ErrorKey);
        Assert.False(controller.Import(Path.Combine(folder, "missing.theaterlicense")));
        Assert.Equal("licenseErrorStorage", controller.ErrorKey);
        Assert.Equal(AccessState.Demo, controller.State);
        // With nothing stored a retry succeeds (as demo) and clears the last error.
        Assert.True(controller.Retry());
        Assert.Null(controller.ErrorKey);
        // Three failed imports and one retry each raise Changed once, which makes 4.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void ControllerSavesARequestForThisDeviceBinding()
    {
        var controller = new LicenseController(Access());
        var path = Path.Combine(folder, "this.theaterrequest");

        Assert.True(controller.SaveRequest(path));
        using var request = JsonDocument.Parse(File.ReadAllBytes(path));
        Assert.Equal(LicenseFormat.Product, request.RootElement.GetProperty("product").GetString());
        Assert.Equal(LicenseFormat.BindingScheme, request.RootElement.GetProperty("bindingScheme").GetString());
        // The fake returns the same bytes whether or not it creates them. Created is what shows
        // that SaveRequest asked for the binding to be made.
        Assert.Equal(device.Binding(false), request.RootElement.GetProperty("binding").GetBytesFromBase64());
        Assert.True(device.Created);
    }

    [Fact]
    public void FileStorageReadsMissingAsNoneAndReplacesOnSave()
    {
        var path = Path.Combine(folder, "sub", "license.theaterlicense");
        var files = new FileLicenseStorage(path);

        Assert.Null(files.Read());
        files.Save([1, 2, 3]);
        files.Save([4]);
        Assert.Equal([4], files.Read());
        // The missing "sub" folder is created on save, and replacing the licence leaves no second
        // file beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    /// <summary>
    /// There are always four slots, 1 to 4. A slot that is not listed gets an empty Host and counts
    /// as unconfigured.
    /// </summary>
    private static List<ProjectorConfiguration> Slots(params int[] configured) =>
        Enumerable.Range(1, 4).Select(slot => new ProjectorConfiguration
        {
            Slot = slot, Name = $"P{slot}", Host = configured.Contains(slot) ? $"10.0.0.{slot}" : "",
        }).ToList();

    /// <summary>
    /// This makes a field-by-field copy, so a draft can change without touching the original it is
    /// compared with.
    /// </summary>
    private static List<ProjectorConfiguration> Copy(List<ProjectorConfiguration> slots) =>
        slots.Select(p => new ProjectorConfiguration { Slot = p.Slot, Name = p.Name, Host = p.Host, Port = p.Port, Password = p.Password }).ToList();

    [Fact]
    public void DemoProjectorsAreTheTwoLowestConfiguredSlots()
    {
        var policy = new ProjectorAccessPolicy(Access());
        var slots = Slots(2, 3, 4);

        // With slots 2, 3 and 4 configured, the two demo seats go to 2 and 3. Slot 1 is empty, and
        // slot 4 lies beyond the seats.
        Assert.Equal([false, true, true, false], slots.Select(p => policy.CanUse(slots, p.Slot)));
        Assert.Equal([false, true, true, false], slots.Select(p => policy.CanEdit(slots, p.Slot)));
        // With one configured projector an empty slot may still be filled.
        Assert.True(policy.CanEdit(Slots(3), 1));
    }

    [Fact]
    public void DemoValidateChangesRefusesWorkBeyondTwoProjectors()
    {
        var policy = new ProjectorAccessPolicy(Access());
        var original = Slots(2, 3, 4);

        void Blocked(Action<List<ProjectorConfiguration>> change)
        {
            var draft = Copy(original);
            change(draft);
            Assert.Equal("demoProjectorBlocked",
                Assert.Throws<DemoRestrictionException>(() => policy.ValidateChanges(original, draft)).TextKey);
        }

        // Renaming slot 4, clearing slot 4, and filling empty slot 1 each touch work beyond the
        // two seats.
        Blocked(draft => draft[3].Name = "Renamed");
        Blocked(draft => draft[3].Host = "");
        Blocked(draft => draft[0].Host = "10.0.0.9");
        var missingSlot = Copy(original);
        missingSlot.RemoveAt(0);
        // A draft that lacks a slot is a usage error, not a demo refusal.
        Assert.Throws<InvalidOperationException>(() => policy.ValidateChanges(original, missingSlot));
    }

    [Fact]
    public void DemoValidateChangesAllowsEditsWithinTheUsableSeats()
    {
        var policy = new ProjectorAccessPolicy(Access());
        var original = Slots(2, 3, 4);
        var renamed = Copy(original);
        // A password change on slot 2 stays within its seat.
        renamed[1].Password = "secret";
        // Removing slot 2 frees a seat, so slot 4 may be edited in the same change.
        var moved = Copy(original);
        moved[1].Host = "";
        moved[3].Name = "Moved";
        // Starting from slot 3 alone, filling slot 1 gives exactly two configured projectors.
        var second = Copy(Slots(3));
        second[0].Host = "10.0.0.1";

        policy.ValidateChanges(original, renamed);
        policy.ValidateChanges(original, moved);
        policy.ValidateChanges(Slots(3), second);
    }

    private sealed class Storage : ILicenseStorage
    {
        public byte[]? Data;
        public int Saves;
        public byte[]? Read() => Data;
        public void Save(byte[] data) { Saves++; Data = data; }
    }

    private sealed class Device : ILicenseDevice
    {
        public int Proofs;
        public bool Created;
        public byte[] Binding(bool create) { Created |= create; return Enumerable.Repeat((byte)7, 32).ToArray(); }
        public void Prove(byte[] binding) => Proofs++;
    }
}
