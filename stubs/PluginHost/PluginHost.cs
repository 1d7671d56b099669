// Plain stand-in for the host program's plug-in API, which no registry serves: only the members
// that src/NimbleLibertyPlugin.cs uses, so that the plug-in builds and runs outside the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Liberty.Plugins
{
    public abstract class Plugin
    {
        /// <summary>Set by the host before it calls the plug-in.</summary>
        public PluginContext PluginContext { get; set; }

        public abstract int GetBadgeCount();

        public abstract void Work();
    }

    public class PluginContext
    {
        public Script Script { get; set; }
        public Patient Patient { get; set; }
        public Prescriber Prescriber { get; set; }
        public Drug Drug { get; set; }
        public string Ribbon { get; set; }
        public string Trigger { get; set; }
        public string ScriptMode { get; set; }
        public string WorkflowMode { get; set; }
        public string WorkflowQueue { get; set; }
        public int StoreNumber { get; set; }
    }

    public class Script
    {
        public int ScriptNumber { get; set; }
        public int RefillNumber { get; set; }
        public int PatientId { get; set; }
        public int PrescriberId { get; set; }
        public int PrescribedDrugId { get; set; }
        public DateTime? WrittenDate { get; set; }
        public int RefillsAuthorized { get; set; }
        public decimal FullDispenseQuantity { get; set; }
        public decimal AuthorizedQuantity { get; set; }
        public DateTime? DispenseDate { get; set; }
        public int DispensedDrugId { get; set; }
        public decimal DispenseQuantity { get; set; }
        public int DaysSupply { get; set; }
        public string Sigs { get; set; }
        public decimal PatientPay { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string LotNumber { get; set; }
        public string ICD10Code { get; set; }
    }

    public class Patient
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string MiddleInitial { get; set; }
        public string LastName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone1 { get; set; }
        public string Phone2 { get; set; }
        public DateTime? DOB { get; set; }
        public string Gender { get; set; }
        public string Language { get; set; }
        public string Comment { get; set; }
        public string Email { get; set; }
        public bool CanText { get; set; }
        public bool CanEmail { get; set; }
        public bool CanVoiceMail { get; set; }
        public string ExternalId { get; set; }
    }

    public class Prescriber
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NPI { get; set; }
        public string DEANumber { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
    }

    public class Drug
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NDC { get; set; }
        public string GPI { get; set; }
        public List<int> TherapyClassIds { get; set; }
        public string Schedule { get; set; }
        public string Manufacturer { get; set; }
        public bool IsCompound { get; set; }
        public string Imprint { get; set; }
    }

    public class Store
    {
        public int Id { get; set; }
        public string PharmacyName { get; set; }
        public string NPI { get; set; }
        public string DEANumber { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
    }

    public class RxqStoreRepository
    {
        /// <summary>The host's store table; the host fills it, no store is built in.</summary>
        public static List<Store> Stores { get; } = new List<Store>();

        /// <summary>Returns the store whose Id is the number, null when the table has none.</summary>
        public Store Read(int storeNumber)
        {
            return Stores.FirstOrDefault(store => store.Id == storeNumber);
        }
    }

    public static class Logger
    {
        public static void Log(string message, Exception ex)
        {
            Console.Error.WriteLine(message + ": " + ex);
        }
    }
}
