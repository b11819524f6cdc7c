/*
 * Unit tests of the library's helpers that run without brokers or the example process. They cover
 * value conversion, the mapping of exceptions to answers, character groups, configuration reads,
 * the signed-in username, JSON serializer conventions and masking, and file, stream and lazy
 * utilities. Most tests call static helpers directly. The JSON test first calls UseMelnorenJson,
 * so the bare JsonConvert calls after it use the library's default settings, and it calls
 * MvcOptions.UseMelnorenJson before using the TypeDescriptor converters.
 */
using System.ComponentModel;
using System.Security.Claims;
using Melnoren.Attributes;
using Melnoren.Controllers;
using Melnoren.Enums;
using Melnoren.Logs.Filters;
using Melnoren.Models;
using Melnoren.Serializations;
using Melnoren.Serializations.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melnoren.Tests;

public class RulesTests
{
    [Fact]
    public void ConvertUtils_parses_exactly_or_leniently_and_falls_back_to_defaults()
    {
        // Integer reads trim surrounding spaces; an unparseable string returns the given default,
        // and "4.5" is not an integer, so the nullable read gives null.
        Assert.Equal(42, ConvertUtils.GetInt32(" 42 "));
        Assert.Equal(7, ConvertUtils.GetInt32("x", 7));
        Assert.Null(ConvertUtils.GetNullableInt32("4.5"));
        Assert.Equal(2.5m, ConvertUtils.GetDecimal(2.5m));
        Assert.Equal("a b", ConvertUtils.GetString("  a b "));
        // The exact read accepts the dash-separated date with a 24-hour time and seconds; a
        // slash-separated, day-first layout yields default(DateTime).
        Assert.Equal(new DateTime(2024, 3, 1, 13, 5, 0), ConvertUtils.GetDateTimeExact("2024-03-01 13:05:00"));
        Assert.Equal(default, ConvertUtils.GetDateTimeExact("01/03/2024"));
        Assert.Equal(default, ConvertUtils.GetDateTimeExact("2024-03-01 13:05:00", ""));
        Assert.Equal(new DateOnly(2024, 3, 1), ConvertUtils.GetDateOnlyExact(new DateTime(2024, 3, 1, 9, 0, 0)));
        Assert.Equal(new TimeOnly(9, 30, 0), ConvertUtils.GetTimeOnlyExact("09:30:00"));
        Assert.Equal(new DateOnly(2024, 3, 1), ConvertUtils.GetDateOnly("2024-03-01"));
        // The lenient time read accepts "9:30" without seconds or a leading zero, while the exact
        // read is given the full form.
        Assert.Equal(new TimeOnly(9, 30, 0), ConvertUtils.GetTimeOnly("9:30"));
        Assert.Equal(DayOfWeek.Friday, ConvertUtils.GetEnum<DayOfWeek>("Friday"));
        // An unknown name falls back to Sunday, which is default(DayOfWeek) with value 0.
        Assert.Equal(DayOfWeek.Sunday, ConvertUtils.GetEnum<DayOfWeek>("Someday"));
    }

    [Fact]
    public void HandleException_answers_400_with_the_code_of_each_kind()
    {
        // Every exception kind maps to HTTP 400; only the code and message in the body differ.
        MessageResponse Answer(Exception ex)
        {
            var result = MelnorenExceptionFilterAttribute.HandleException(ex);
            Assert.Equal(400, result.StatusCode);
            return (MessageResponse)result.Value!;
        }

        // A CaughtableException keeps its own code and message, an UncaughtableException becomes
        // 500.00, a missing file 404, and any other exception 500 with the generic message.
        Assert.Equal(("E1", "sai"), (Answer(new CaughtableException("E1", "sai")).Code, Answer(new CaughtableException("E1", "sai")).Message));
        Assert.Equal("500.00", Answer(new UncaughtableException()).Code);
        Assert.Equal("404", Answer(new FileNotFoundException("x")).Code);
        Assert.Equal(("500", "Có lỗi xảy ra, vui lòng thử lại sau."), (Answer(new InvalidOperationException()).Code, Answer(new InvalidOperationException()).Message));
    }

    [Fact]
    public void StringGroup_sets_hold_their_characters_in_fixed_order()
    {
        // No flags give an empty set; combined flags concatenate their sets in a fixed order,
        // lowers before numbers.
        Assert.Equal("", ((StringGroup)0).GetString());
        Assert.Equal(MelnorenConstants.CHARS_LOWERS + MelnorenConstants.CHARS_NUMBERS, (StringGroup.Lowers | StringGroup.Numbers).GetString());
        // 62 is 26 lowers, 26 uppers and 10 digits; All has 94, that is 32 more than NonSymbols.
        Assert.Equal(62, StringGroup.NonSymbols.GetString().Length);
        Assert.Equal(94, StringGroup.All.GetString().Length);
        Assert.Equal(StringGroup.Lowers | StringGroup.Uppers, StringGroup.Characters);
    }

    [Fact]
    public void ConfigurationExtensions_fall_back_to_defaults_only_when_the_key_is_absent()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["name"] = "melnoren", ["port"] = "8080", ["on"] = "true", ["bad"] = "x"
        }).Build();

        Assert.Equal("melnoren", configuration.GetString("name"));
        Assert.Equal("none", configuration.GetString("missing", "none"));
        Assert.Equal(8080, configuration.GetInt32("port"));
        Assert.Equal(5L, configuration.GetInt64("missing", 5));
        Assert.True(configuration.GetBoolean("on"));
        // A value that is present but cannot be parsed throws even when a default is given;
        // defaults apply only to absent keys.
        Assert.Throws<InvalidOperationException>(() => configuration.GetInt32("bad", 1));
    }

    /// <summary>
    /// Exposes the protected AUTH_USERNAME so the test can read it.
    /// </summary>
    private class NameController : MelnorenController
    {
        public string Name => AUTH_USERNAME;
    }

    [Fact]
    public void A_controller_takes_the_username_from_the_signed_in_principal_and_not_from_a_header()
    {
        var context = new DefaultHttpContext();
        context.Request.Headers["x-username"] = "admin";
        var controller = new NameController { ControllerContext = new() { HttpContext = context } };
        // The x-username header alone leaves the name empty.
        Assert.Equal("", controller.Name);

        // Giving ClaimsIdentity an authentication type makes it authenticated; the name then comes
        // from the preferred_username claim.
        context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("preferred_username", "an")], "token"));
        Assert.Equal("an", controller.Name);
    }

    private class Account
    {
        public string Name { get; set; } = "an";
        [JsonMask] public string Password { get; set; } = "secret";
        [JsonExclude] public string Token { get; set; } = "hidden";
        public string? Note { get; set; }
    }

    [Fact]
    public void Melnoren_log_settings_encrypt_masked_members_and_leave_out_excluded_ones()
    {
        // The masked Password is encrypted, the excluded Token is left out, and Name stays plain.
        var json = JObject.Parse(JsonConvert.SerializeObject(new Account(), JsonExtensions.GetMelnorenSerializerSettings()));

        Assert.Equal("an", json["name"]!.Value<string>());
        Assert.False(json.ContainsKey("token"));
        var masked = json["password"]!.Value<string>()!;
        Assert.NotEqual("secret", masked);
        // The six characters of the password decode to 16 bytes, so the masked value is padded
        // ciphertext rather than an encoding of the text; a second serialization gives the same
        // value, so masked values can be compared across log lines.
        Assert.Equal(16, Convert.FromBase64String(masked).Length);
        Assert.Equal(masked, JObject.Parse(JsonConvert.SerializeObject(new Account(), JsonExtensions.GetMelnorenSerializerSettings()))["password"]!.Value<string>());
    }

    private class Shapes
    {
        public DateTime At { get; set; } = new(2024, 3, 1, 13, 5, 9);
        public DateOnly Day { get; set; } = new(2024, 3, 1);
        public TimeOnly Time { get; set; } = new(13, 5, 9);
        public ObjectId Id { get; set; } = ObjectId.Parse("65e1f0c2a1b2c3d4e5f60718");
        public byte[] Data { get; set; } = [1, 2];
        public string? Missing { get; set; }
    }

    [Fact]
    public void Default_json_settings_follow_the_conventions_and_read_back()
    {
        // Registering on a fresh ServiceCollection sets the process-wide JsonConvert defaults,
        // which the bare SerializeObject call below picks up.
        new ServiceCollection().UseMelnorenJson();
        var text = JsonConvert.SerializeObject(new Shapes());

        // Names are camelCase, DateTime is date, space and time with seconds, DateOnly and
        // TimeOnly use ISO form, ObjectId is 24 hex characters, bytes are base64, and the null
        // Missing member is left out.
        Assert.Equal("{\"at\":\"2024-03-01 13:05:09\",\"day\":\"2024-03-01\",\"time\":\"13:05:09\",\"id\":\"65e1f0c2a1b2c3d4e5f60718\",\"data\":\"AQI=\"}", text);
        // Reading accepts bytes wrapped in an object with a $value field, and an invalid ObjectId
        // becomes ObjectId.Empty instead of failing.
        var back = JsonConvert.DeserializeObject<Shapes>("{\"at\":\"2020-01-02 03:04:05\",\"data\":{\"$value\":\"AwQ=\"},\"id\":\"bad\"}")!;
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), back.At);
        Assert.Equal(new byte[] { 3, 4 }, back.Data);
        Assert.Equal(ObjectId.Empty, back.Id);

        var options = new MvcNewtonsoftJsonOptions();
        // The MVC serializer settings write a BsonDocument's Int64 as a plain JSON number.
        options.ApplyMelnorenJson();
        var document = new BsonDocument { ["id"] = ObjectId.Parse("65e1f0c2a1b2c3d4e5f60718"), ["count"] = 5L };
        Assert.Equal(5, JObject.Parse(JsonConvert.SerializeObject(document, options.SerializerSettings))["count"]!.Value<int>());

        // After this call the TypeDescriptor converters parse DateOnly from ISO text, while
        // TimeOnly requires seconds, so "13:05" throws.
        new MvcOptions().UseMelnorenJson();
        Assert.Equal(new DateOnly(2024, 3, 1), TypeDescriptor.GetConverter(typeof(DateOnly)).ConvertFrom("2024-03-01"));
        Assert.Throws<FormatException>(() => TypeDescriptor.GetConverter(typeof(TimeOnly)).ConvertFrom("13:05"));
    }

    [Fact]
    public async Task Utilities_read_missing_files_as_empty_create_nested_folders_and_run_lazy_factories_once()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Reading a file under a folder that does not exist gives empty text and an empty line
        // list instead of throwing.
        Assert.Equal(string.Empty, Path.Combine(root, "none.txt").ReadAllTextIfExists());
        Assert.Empty((await Path.Combine(root, "none.txt").ReadAllLinesAsyncIfExists())!);

        // Creates both nested levels in one call.
        new DirectoryInfo(Path.Combine(root, "a", "b")).CreateDirectory();
        Assert.True(Directory.Exists(Path.Combine(root, "a", "b")));
        // GetStream and GetBuffers round-trip a string through its UTF-8 bytes, including the
        // accented character.
        Assert.Equal("chào"u8.ToArray(), "chào".GetStream().GetBuffers());

        var calls = 0;
        // The factory increments calls; awaiting twice gives 1 both times, so it runs once and its
        // result is cached.
        var lazy = new AsyncLazy<int>(() => Task.FromResult(++calls));
        Assert.Equal((1, 1), (await lazy, await lazy));
        // service_name is read from the application settings.
        Assert.Equal("melnoren-example", AppSettings.Get("service_name"));
    }
}
