/*
 * Loads the plugin's JSON configuration (certificate authorities, taxes, signing keys) and turns
 * it into device-setting choices and tax items for a fiscal cash register driver in the Resto
 * front API. JsonConfigs reads the files once, in its static constructor, so every list it builds
 * reflects the files as they were at first use. PrroCashRegisterSettings declares the editable
 * settings as public static fields and reads their current values back by name from a
 * CashRegisterSettings instance. PrroCashRegisterFactory collects those static fields by
 * reflection into the default settings, adds payment types and tax items, and builds a
 * PrroCashRegister on each Create call.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.UI;
using System;
using System.IO;
using System.Collections.Generic;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Exceptions;
using System.Data.SQLite;
using System.Linq;
using System.Xml;
using Resto.Front.Api.pRRO.Json;
using ChequeXmlModel;
using System.Security.Cryptography.X509Certificates;
using StringExtensions;
using System.Reflection;
using System.Collections;
using System.Web.Script.Serialization;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.pRRO
{
    /// <summary>
    /// Process-wide cache of the JSON files. Nothing reloads it after the static constructor, so
    /// changes to the files take effect only after a restart.
    /// </summary>
    class JsonConfigs
    {
        /// <summary>
        /// Current location of taxes.json in the front's configs directory. The second path is the
        /// older copy beside the plugin assembly, which is used only for migration.
        /// </summary>
        private static string pathTaxesInCashserver;
        private static string oldTaxesFileInPluginsFolder;

        /// <summary>
        /// Loaded from CAs.json beside the plugin assembly. Its order defines the numeric indexes
        /// that GetListAcsk publishes and getACSKById accepts.
        /// </summary>
        public static readonly IList<ACSK_Info> acsk_array;
        public static readonly IList<Taxes> tax_array;
        public static readonly IList<KeysInfo> keysInfos;
        /// <summary>
        /// Runs on first touch of JsonConfigs, for example when ListKeys_sett or the factory's
        /// default settings are built. A failure reading CAs.json or taxes.json escapes as a
        /// TypeInitializationException and leaves the class unusable for the rest of the process.
        /// Only keysInfo.json errors are caught.
        /// </summary>
        static JsonConfigs()
        {
            PluginContext.Log.Info("JsonConfigs update");
            DirectoryInfo pluginDirectory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            pathTaxesInCashserver = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "taxes.json");
            oldTaxesFileInPluginsFolder = Path.Combine(pluginDirectory.FullName, "taxes.json");
            acsk_array = JsonConvert.DeserializeObject<IList<ACSK_Info>>(File.ReadAllText(pluginDirectory.FullName + "\\CAs.json"));

            // Resolves taxes.json in three ways. An existing file in the configs directory wins.
            // Otherwise the old plugin-folder file is moved there. If that file does not exist, or
            // the move throws, a default file is written instead.
            if (!File.Exists(pathTaxesInCashserver))
            {
                if (!File.Exists(oldTaxesFileInPluginsFolder))
                {
                    CreateDefaultTaxFile(pathTaxesInCashserver);
                }
                else
                {
                    try
                    {
                        // This is a move, not a copy, so after it succeeds the plugin-folder file
                        // no longer exists and later starts take the first branch.
                        File.Move(oldTaxesFileInPluginsFolder, pathTaxesInCashserver);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Info("Помилка перенесення файлу податків: " + ex.Message);
                        CreateDefaultTaxFile(pathTaxesInCashserver);
                    }
                }
            }
            // The file exists at this point through one of the three branches, unless writing the
            // default also failed, in which case this read throws.
            tax_array = JsonConvert.DeserializeObject<IList<Taxes>>(File.ReadAllText(pathTaxesInCashserver));
            // keysInfo.json is optional. If it is missing or unreadable, the error is only logged
            // and keysInfos stays null, which GetListKeys turns into a placeholder entry.
            try
            {
                keysInfos = JsonConvert.DeserializeObject<IList<KeysInfo>>(File.ReadAllText(PluginContext.Integration.GetConfigsDirectoryPath() + "\\keysInfo.json"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.Message);
            }
        }

        /// <summary>
        /// Builds the choices for the key-selection setting. Each value's Name is the key's
        /// position in keysInfo.json, and its Label is that entry's ToString().
        /// </summary>
        public static List<DeviceCustomEnumSettingValue> GetListKeys()
        {
            List<DeviceCustomEnumSettingValue> list = new List<DeviceCustomEnumSettingValue>();
            int i = 0;

            // This handles a null list, not an empty one. A file containing [] yields an empty
            // list with no placeholder.
            if (keysInfos == null)
            {
                list.Add(new DeviceCustomEnumSettingValue() { Name = "nokey", Label = "Додайте ключ, перезапустіть фронт" });
                return list;
            }

            // With two keys in the file, the values get Names "0" and "1". The selected Name
            // therefore has to be parsed back into an index into keysInfos.
            foreach (KeysInfo ki in keysInfos)
            {
                list.Add(new DeviceCustomEnumSettingValue()
                {
                    Name = i.ToString(),
                    IsDefault = false,
                    Label = ki.ToString()
                });
                i++;
            }

            return list;
        }

        /// <summary>
        /// Writes the built-in tax table, but only if no file exists at taxesPath, so an existing
        /// file is never overwritten. The static constructor's fallback path relies on this check.
        /// </summary>
        public static void CreateDefaultTaxFile(string taxesPath)
        {
            if (!File.Exists(taxesPath))
            {
                using (StreamWriter sw = File.CreateText(taxesPath))
                {
                    // Six entries with taxId "1" to "6", each with its own letter. The four excise
                    // entries use additionalFee 5 with taxAlgorithm "3", and the last two use
                    // taxAlgorithm "0". createdDate is the time the file is written.
                    string json = JsonConvert.SerializeObject(new List<Taxes>()
                    {
                        new Taxes()
                        {
                           taxName = "Акциз А 5%",
                           additionalFee = 5.0m,
                           basicTax = 0.0m,
                           createdDate = DateTime.Now,
                           isIncluded = true,
                           taxAlgorithm = "3",
                           taxId = "1",
                           taxLetter = "А"
                        },
                        new Taxes()
                        {
                           taxName = "Акциз Б 5%",
                           additionalFee = 5.0m,
                           basicTax = 0.0m,
                           createdDate = DateTime.Now,
                           isIncluded = true,
                           taxAlgorithm = "3",
                           taxId = "2",
                           taxLetter = "Б"
                        },
                        new Taxes()
                        {
                           taxName = "Акциз В 5%",
                           additionalFee = 5.0m,
                           basicTax = 0.0m,
                           createdDate = DateTime.Now,
                           isIncluded = true,
                           taxAlgorithm = "3",
                           taxId = "3",
                           taxLetter = "В"
                        },
                        new Taxes()
                        {
                           taxName = "Акциз Г 5%",
                           additionalFee = 5.0m,
                           basicTax = 0.0m,
                           createdDate = DateTime.Now,
                           isIncluded = true,
                           taxAlgorithm = "3",
                           taxId = "4",
                           taxLetter = "Г"
                        },
                        new Taxes()
                        {
                           taxName = "Без ПДВ",
                           additionalFee = 0.0m,
                           basicTax = 0.0m,
                           createdDate = DateTime.Now,
                           isIncluded = true,
                           taxAlgorithm = "0",
                           taxId = "5",
                           taxLetter = "Д"
                        },
                        new Taxes()
                        {
                           taxName = "ПДВ",
                           additionalFee = 0.0m,
                           basicTax = 20.0m,
                           createdDate = DateTime.Now,
                           isIncluded = true,
                           taxAlgorithm = "0",
                           taxId = "6",
                           taxLetter = "Е"
                        }
                    }, Newtonsoft.Json.Formatting.Indented);
                    // The JSON is written indented. WriteTaxesListInFile later replaces it with
                    // compact JSON.
                    sw.Write(json);
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Lists the certificate authorities for selection. Each value's Name is its index in
        /// CAs.json, and its Label is the first issuer CN, so every entry needs at least one
        /// issuerCNs element.
        /// </summary>
        public static List<DeviceCustomEnumSettingValue> GetListAcsk()
        {
            List<DeviceCustomEnumSettingValue> list = new List<DeviceCustomEnumSettingValue>();
            int i = 0;
            foreach (var acsk in acsk_array)
            {
                list.Add(new DeviceCustomEnumSettingValue()
                {
                    Name = i.ToString(),
                    IsDefault = false,
                    Label = acsk.issuerCNs[0]
                });
                i++;
            }
            return list;
        }

        /// <summary>
        /// Turns each taxes.json entry into a fiscal tax item keyed by its taxId and labelled with
        /// taxName, in file order. The factory passes the result in as FiscalRegisterTaxItems.
        /// </summary>
        public static List<FiscalRegisterTaxItem> getTaxesList()
        {
            List<FiscalRegisterTaxItem> list = new List<FiscalRegisterTaxItem>();
            foreach (var tax in tax_array)
            {
                list.Add(new FiscalRegisterTaxItem(tax.taxId, false, true, decimal.Zero, tax.taxName));
            }
            return list;
        }

        /// <summary>
        /// Replaces the whole file with the given list, serialized without indentation. If the file
        /// does not exist, nothing is written. tax_array is readonly and is not changed here, so
        /// getTaxById keeps returning the values loaded at startup.
        /// </summary>
        public static void WriteTaxesListInFile(IList<Taxes> taxesList)
        {
            if (File.Exists(pathTaxesInCashserver))
            {
                string jsonString = JsonConvert.SerializeObject(taxesList);
                File.WriteAllText(pathTaxesInCashserver, jsonString);
            }
        }

        /// <summary>
        /// Matches taxId exactly, as an ordinal string comparison. If ids are duplicated, the first
        /// in file order wins; if none matches, the result is null.
        /// </summary>
        public static Taxes getTaxById(string id)
        {
            return tax_array.Where(t => t.taxId == id).FirstOrDefault();
        }

        /// <summary>
        /// number is a position in CAs.json, the same index GetListAcsk puts in each value's Name.
        /// </summary>
        public static ACSK_Info getACSKById(int number)
        {
            return acsk_array[number];
        }
    }
    /// <summary>
    /// Typed view over one device's settings. The public static fields define the defaults and
    /// editor layout, and the instance properties fetch the current values by the same Name
    /// strings.
    /// </summary>
    public class PrroCashRegisterSettings
    {
        private readonly CashRegisterSettings deviceSettings;

        public PrroCashRegisterSettings(CashRegisterSettings settings)
        {
            deviceSettings = settings;
        }

        /// <summary>
        /// Each lookup string must equal the Name of a static field below. The C# field names
        /// themselves do not matter.
        /// </summary>
        public DeviceCustomEnumSetting ListKeys { get { return GetSetting<DeviceCustomEnumSetting>("ListKeys"); } }
        public DeviceStringSetting FiscalNumber { get { return GetSetting<DeviceStringSetting>("FiscalNumber"); } }
        public DeviceStringSetting TaxNumber { get { return GetSetting<DeviceStringSetting>("TaxNumber"); } }
        public DeviceStringSetting FOP { get { return GetSetting<DeviceStringSetting>("FOP"); } }
        public DeviceStringSetting Restaurant { get { return GetSetting<DeviceStringSetting>("Restaurant"); } }
        public DeviceStringSetting Address { get { return GetSetting<DeviceStringSetting>("Address"); } }
        public DeviceStringSetting LicKey { get { return GetSetting<DeviceStringSetting>("LicKey"); } }
        public DeviceBooleanSetting PrintLogo { get { return GetSetting<DeviceBooleanSetting>("PrintLogo"); } }
        public DeviceNumberSetting DefaultTax { get { return GetSetting<DeviceNumberSetting>("DefaultTax"); } }
        public DeviceCustomEnumSetting ListPrinters { get { return GetSetting<DeviceCustomEnumSetting>("ListPrinters"); } }
        public DeviceStringSetting PnTypeName { get { return GetSetting<DeviceStringSetting>("PnTypeName"); } }

        /// <summary>
        /// Values are computed once, at type initialization, from keysInfo.json. A newly added key
        /// appears only after a restart, as its placeholder label tells the user.
        /// </summary>
        public static readonly DeviceCustomEnumSetting ListKeys_sett = new DeviceCustomEnumSetting()
        {
            Name = "ListKeys",
            Label = "Вибір ключа",
            IsList = true,
            Values = JsonConfigs.GetListKeys()
        };
        public static readonly DeviceStringSetting FiscalNumber_sett = new DeviceStringSetting()
        {
            Name = "FiscalNumber",
            Label = "Фіскальний номер",
            Value = "", // Обовазково ініціалізуємо значення за замовчуванням (пустим рядком, напримклад) - щоб в редакторі навіть не триггерило AreSettingsChaanged
            MaxLength = 100,
        };
        public static readonly DeviceStringSetting TaxNumber_sett = new DeviceStringSetting()
        {
            Name = "TaxNumber",
            Label = "Податковий номер",
            Value = "", // Обовазково ініціалізуємо значення за замовчуванням (пустим рядком, напримклад) - щоб в редакторі навіть не триггерило AreSettingsChaanged
            MaxLength = 100
        };
        public static readonly DeviceStringSetting FOP_string = new DeviceStringSetting()
        {
            Name = "FOP",
            Label = "ФОП",
            Value = "ФОП Приклад Олег Петрович",
            MaxLength = 100
        };
        public static readonly DeviceStringSetting Name_string = new DeviceStringSetting()
        {
            Name = "Restaurant",
            Label = "Тип об'єкту оподаткування (20-ОПП)",
            Value = "Кафе",
            MaxLength = 200
        };
        public static readonly DeviceStringSetting Address_string = new DeviceStringSetting()
        {
            Name = "Address",
            Label = "Адрес закладу",
            Value = "м. Київ, вулиця Бандери 1",
            MaxLength = 200
        };
        public static readonly DeviceStringSetting Lic_string = new DeviceStringSetting()
        {
            Name = "LicKey",
            Label = "Ліцензія",
            Value = "",
            MaxLength = 200
        };
        public static readonly DeviceBooleanSetting Print_Logo = new DeviceBooleanSetting()
        {
            Name = "PrintLogo",
            Value = false,
            Label = "Друк лого принтера"
        };
        /// <summary>
        /// No Value is set, so the default relies on DeviceNumberSetting's own initial value. Input
        /// is bounded to 1 through 20.
        /// </summary>
        public static readonly DeviceNumberSetting Default_Tax = new DeviceNumberSetting()
        {
            Name = "DefaultTax",
            MaxValue = 20,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Default,
            Label = "Податкова ставка по замовчуванню",
        };
        /// <summary>
        /// The Names "ReportPrinter" and "BillPrinter" are what the selected ListPrinters value
        /// carries. Only the first is marked as the default.
        /// </summary>
        public static readonly DeviceCustomEnumSetting ListPrinters_sett = new DeviceCustomEnumSetting()
        {
            Name = "ListPrinters",
            Label = "Вибір принтера",
            IsList = true,
            Values = new List<DeviceCustomEnumSettingValue>()
            {
                new DeviceCustomEnumSettingValue()
                {
                    Name="ReportPrinter",
                    IsDefault = true,
                    Label="Принтер звітів (по замовчування)"
                },
                new DeviceCustomEnumSettingValue()
                {
                    Name="BillPrinter",
                    IsDefault = false,
                    Label="Принтер пречеків"
                }
            }
        };
        public static readonly DeviceStringSetting PnTypeName_string = new DeviceStringSetting()
        {
            Name = "PnTypeName",
            Label = "Тип податкового ідентфікатора",
            Value = "ІД", // Обовазково ініціалізуємо значення за замовчуванням (пустим рядком, напримклад) - щоб в редакторі навіть не триггерило AreSettingsChaanged
            MaxLength = 3
        };
        /// <summary>
        /// FirstOrDefault yields null when no setting has that name, and casting null to T stays
        /// null, so callers may get null. A setting with a matching name but a different type
        /// throws InvalidCastException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T)deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }
    }
    /// <summary>
    /// Registered with the front as the factory for this register type. It derives from
    /// MarshalByRefObject so the front can call it across an application-domain boundary.
    /// </summary>
    sealed class PrroCashRegisterFactory : MarshalByRefObject, ICashRegisterFactory
    {
        /// <summary>
        /// Public, mutable and static, so one list is shared by every settings instance the factory
        /// builds. Ids are the strings "0" to "16", and "4" and "12" share the same name.
        /// </summary>
        public static List<FiscalRegisterPaymentType> PaymentTypesRegisters = new List<FiscalRegisterPaymentType>()
        {
        new FiscalRegisterPaymentType { Id = "0", Name = "Картка" },
        new FiscalRegisterPaymentType { Id = "1", Name = "Платіж через інтегратора Expirenza" },
        new FiscalRegisterPaymentType { Id = "2", Name = "Платіж через інтегратора LIQPAY" },
        new FiscalRegisterPaymentType { Id = "3", Name = "Інтернет еквайринг" },
        new FiscalRegisterPaymentType { Id = "4", Name = "Переказ з картки" },
        new FiscalRegisterPaymentType { Id = "5", Name = "Подарунковий сертифікат" },
        new FiscalRegisterPaymentType { Id = "6", Name = "Переказ через QR-код" },
        new FiscalRegisterPaymentType { Id = "7", Name = "Електронні гроші" },
        new FiscalRegisterPaymentType { Id = "8", Name = "Платіж через інтегратора mono checkout" },
        new FiscalRegisterPaymentType { Id = "9", Name = "Банківська картка" },
        new FiscalRegisterPaymentType { Id = "10", Name = "Депозит" },
        new FiscalRegisterPaymentType { Id = "11", Name = "Переказ з поточного рахунку" },
        new FiscalRegisterPaymentType { Id = "12", Name = "Переказ з картки" },
        new FiscalRegisterPaymentType { Id = "13", Name = "Платіж через інтегратора Bolt" },
        new FiscalRegisterPaymentType { Id = "14", Name = "Платіж через інтегратора WayForPay" },
        new FiscalRegisterPaymentType { Id = "15", Name = "Платіж через інтегратора Fondy" },
        new FiscalRegisterPaymentType { Id = "16", Name = "Платіж через інтегратора Glovo" },
        };
        private const string CashRegisterName = "Каса пРРО";

        public PrroCashRegisterFactory()
        {
            PluginContext.Log.Info("start CashRegisterFactory");
            CodeName = "пРРО Україна";
            // CodeName must be assigned first because InitDefaultDeviceSettings copies it into
            // Code.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        /// <summary>
        /// Returning null gives the remoting object an infinite lease, so its proxy is not
        /// disconnected after the default lease time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            PluginContext.Log.Info("InitializeLifetimeService Factory");
            return null;
        }

        public string CodeName { get; }

        public DeviceSettings DefaultDeviceSettings { get; }

        public string FactoryCode
        {
            get { return CodeName; }
        }

        public string Description { get { return CodeName; } }

        /// <summary>
        /// The Settings list reflects over every public static field of PrroCashRegisterSettings.
        /// Any public static field added there must therefore be a DeviceSetting, or the cast
        /// throws while the factory is constructed. The Font0Width default is 42 characters,
        /// limited to 10 through 100. The OfdProtocolVersion default is the empty Name.
        /// </summary>
        private CashRegisterSettings InitDefaultDeviceSettings()
        {
            int font0Width = 42;
            int maximum = 100;
            int minimum = 10;
            return new CashRegisterSettings
            {
                Code = CodeName,

                // Другие настройки
                Settings = new List<DeviceSetting>(
                    from info in typeof(PrroCashRegisterSettings).GetFields(BindingFlags.Static | BindingFlags.Public)
                    select (DeviceSetting)info.GetValue(null)),

                // Кол-во символов в строке
                Font0Width = new DeviceNumberSetting
                {
                    Name = "Font0Width",
                    Value = font0Width,
                    Label = "Символів в рядку",
                    MaxValue = maximum,
                    MinValue = minimum,
                    SettingKind = DeviceNumberSettingKind.Default
                },
                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = "Версія",
                    Values = new List<DeviceCustomEnumSettingValue>
                    {
                        // These strings are version names and don't need to be localized.

                        // пустое значение
                        new DeviceCustomEnumSettingValue { Name = string.Empty, IsDefault = true, Label = "Без ФФД" },
                        new DeviceCustomEnumSettingValue { Name = "1.1", IsDefault = false, Label = "1.1" }
                    }
                },
                FiscalRegisterPaymentTypes = PaymentTypesRegisters,
                FiscalRegisterTaxItems = JsonConfigs.getTaxesList()
            };
        }

        /// <summary>
        /// Called by the front for each device. It throws ArgumentNullException when settings is
        /// null, and otherwise overwrites FriendlyName on the passed settings object before
        /// building the register.
        /// </summary>
        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            PluginContext.Log.Info("Start Create PrroCashRegister");

            if (settings == null) throw new ArgumentNullException(nameof(settings));

            settings.FriendlyName = "BradeRix pRRO";

            return new PrroCashRegister(deviceId, settings);
        }
    }
}
