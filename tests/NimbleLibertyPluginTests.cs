using System.Collections.Generic;
using System.Linq;
using Liberty.Plugins;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NimbleLibertyPlugin.Tests
{
    public class NimbleLibertyPluginTests
    {
        private static NimbleLibertyPlugin Plugin(int storeNumber)
        {
            return new NimbleLibertyPlugin
            {
                PluginContext = new PluginContext
                {
                    Script = new Script { ScriptNumber = 1001, PatientId = 7, Sigs = "1 tab daily" },
                    Patient = new Patient { Id = 7, FirstName = "Ann", CanText = true },
                    Ribbon = "Fill",
                    StoreNumber = storeNumber
                }
            };
        }

        [Fact]
        public void GetContextAsJson_CarriesGivenSectionsAndNullsForAbsentOnes()
        {
            RxqStoreRepository.Stores.Clear();
            RxqStoreRepository.Stores.Add(new Store { Id = 12, PharmacyName = "Main St", NPI = "123", Email = "a@b.example" });

            JObject json = JObject.Parse(Plugin(12).GetContextAsJson());

            Assert.Equal(1001, (int)json["Script"]["ScriptNumber"]);
            Assert.Equal("1 tab daily", (string)json["Script"]["Sigs"]);
            Assert.Equal(JTokenType.Null, json["Script"]["WrittenDate"].Type);
            Assert.Equal("Ann", (string)json["Patient"]["FirstName"]);
            Assert.True((bool)json["Patient"]["CanText"]);
            Assert.Equal(JTokenType.Null, json["Prescriber"].Type);
            Assert.Equal(JTokenType.Null, json["Drug"].Type);
            Assert.Equal("Fill", (string)json["Ribbon"]);
            Assert.Equal(JTokenType.Null, json["Trigger"].Type);
            Assert.Equal(
                new List<string> { "Id", "PharmacyName", "NPI", "DEANumber", "Address", "City", "State", "Zip", "Phone", "Fax", "Email" },
                ((JObject)json["Store"]).Properties().Select(p => p.Name).ToList());
            Assert.Equal("Main St", (string)json["Store"]["PharmacyName"]);
        }

        [Fact]
        public void GetContextAsJson_StoreIsNullWhenNotFoundOrWhenTheTableFails()
        {
            RxqStoreRepository.Stores.Clear();
            RxqStoreRepository.Stores.Add(new Store { Id = 12 });
            Assert.Equal(JTokenType.Null, JObject.Parse(Plugin(13).GetContextAsJson())["Store"].Type);

            // A broken entry in the host's table makes Read throw before it finds store 13.
            RxqStoreRepository.Stores.Add(null);
            Assert.Equal(JTokenType.Null, JObject.Parse(Plugin(13).GetContextAsJson())["Store"].Type);
        }
    }
}
