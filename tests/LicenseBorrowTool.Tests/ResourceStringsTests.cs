/*
 * Checks how ResourceStrings looks up UI texts by key, what it returns when a key is missing, and
 * how it switches between the languages it holds. The tests share the static CurrentUIStrings, so
 * a test that changes the language sets it back to English before it ends.
 */
using Tekla.Technology.Licenses.LicenseBorrowTool;
using Xunit;

namespace Tekla.Technology.Licenses.Tests
{
    public class ResourceStringsTests
    {
        public ResourceStringsTests()
        {
            // xUnit runs this constructor before every test. The new object is not kept, so only
            // what constructing it does counts.
            new ResourceStrings();
        }

        [Fact]
        public void MissingKeysFallBackToTheirText()
        {
            // A missing key gives null from the indexer. GetCode gives back the fallback text
            // instead, or the key itself when no text is passed.
            Assert.Equal("English", ResourceStrings.CurrentUIStrings["UICode_LanguageNameInEnglish"]);
            Assert.Null(ResourceStrings.CurrentUIStrings["UICode_NoSuchText"]);
            Assert.Equal("No such text...", ResourceStrings.GetCode("UICode_", "No such text..."));
            Assert.Equal("FlexNET_ErrorCode_9", ResourceStrings.GetCode("FlexNET_ErrorCode_9"));
        }

        [Fact]
        public void ALanguageThatIsNotHeldIsRefused()
        {
            Assert.False(ResourceStrings.CurrentUIStrings.ChangeLanguage("xyz"));
            Assert.Equal("English", ResourceStrings.CurrentUIStrings["UICode_LanguageNameInEnglish"]);
            Assert.Null(ResourceStrings.CurrentUIStrings.GetStringInLanguage("UICode_LanguageNameInEnglish", "xyz"));
        }
    

        [Fact]
        public void ChangingToGermanSwitchesTheTextsAndBack()
        {
            ResourceStrings strings = ResourceStrings.CurrentUIStrings;
            string changed = null;
            strings.PropertyChanged += (sender, e) => changed = e.PropertyName;

            Assert.True(strings.ChangeLanguage("deu"));
            // Item[] is the property name that WPF bindings watch for indexer changes, so bound
            // texts refresh when the language changes.
            Assert.Equal("Item[]", changed);
            Assert.Equal("German", strings["UICode_LanguageNameInEnglish"]);
            Assert.Equal("Wird abgebrochen...", ResourceStrings.GetCode("UICode_", "Cancelling..."));

            Assert.True(strings.ChangeLanguage("enu"));
            Assert.Equal("English", strings["UICode_LanguageNameInEnglish"]);
            Assert.Equal("Cancelling...", ResourceStrings.GetCode("UICode_", "Cancelling..."));
        }

        [Fact]
        public void AnotherLanguageIsReadWithoutSwitching()
        {
            Assert.Equal("German", ResourceStrings.CurrentUIStrings.GetStringInLanguage("UICode_LanguageNameInEnglish", "deu"));
            Assert.Equal("English", ResourceStrings.CurrentUIStrings["UICode_LanguageNameInEnglish"]);
        }
    }
}
