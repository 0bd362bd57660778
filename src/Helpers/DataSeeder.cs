/*
 * Fills an empty chart of accounts with a fixed four-level tree of 63 Account rows, and does
 * nothing once any account exists. Seed builds the tree one level at a time. It adds the five
 * level-1 roots and saves. It then builds the level-2 rows, whose ParentAccountId comes from the
 * saved roots, saves again, and repeats this for level 3 and level 4. Each save must come before
 * the next level is built, because a child copies its parent's AccountId when it is constructed.
 * Codes are four-digit strings that keep the parent's leading digits, so 1213 sits under 1210,
 * which sits under 1200, which sits under 1000.
 */
using Jaltatec.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Jaltatec.Helpers
{
    /// <summary>
    /// Holds no state. Seed is its single member and works only through the context passed to it.
    /// </summary>
    public static class DataSeeder
    {
        /// <summary>
        /// Writes in four separate SaveChanges calls, one per level, and opens no transaction
        /// itself. If a later save throws, the earlier levels are already written, unless the
        /// caller wraps the call in a transaction. The method returns nothing, so a caller cannot
        /// tell whether it seeded or skipped.
        /// </summary>
        public static void Seed(OperaPosDbContext context)
        {
            // التحقق من وجود حسابات مسبقاً لمنع التكرار
            if (!context.Accounts.Any())
            {
                // The guard above only asks whether the table has any row at all. A database
                // holding even one account, whatever its code, is left untouched, and none of the
                // codes below are checked one by one. Every seeded row starts with Balance 0, and
                // roots carry no ParentAccountId.
                var assets = new Account { AccountCode = "1000", AccountName = "الأصول", AccountType = "Asset", Level = 1, Balance = 0 };
                var liabilities = new Account { AccountCode = "2000", AccountName = "الخصوم", AccountType = "Liability", Level = 1, Balance = 0 };
                var equity = new Account { AccountCode = "3000", AccountName = "حقوق الملكية", AccountType = "Equity", Level = 1, Balance = 0 };
                var revenue = new Account { AccountCode = "4000", AccountName = "الإيرادات", AccountType = "Revenue", Level = 1, Balance = 0 };
                var expenses = new Account { AccountCode = "5000", AccountName = "المصاريف", AccountType = "Expense", Level = 1, Balance = 0 };
                // The five roots go in one batch because none of them references another.
                context.Accounts.AddRange(assets, liabilities, equity, revenue, expenses);
                // This save must run before the level-2 objects are created. They read
                // assets.AccountId and the other root ids at construction, so they depend on the
                // saved roots already carrying the keys assigned on insert.
                context.SaveChanges();
                // Level is typed by hand on each row to match its depth (roots 1, their children
                // 2, and so on). Nothing derives it from ParentAccountId, so a moved row needs its
                // Level changed too. 1100 later receives eight level-3 children, 1110 through
                // 1180.
                var currentAssets = new Account
                {
                    AccountCode = "1100",
                    AccountName = "الأصول المتداولة",
                    AccountType = "Asset",
                    ParentAccountId = assets.AccountId,
                    Level = 2,
                    Balance = 0
                };

                // 1200 has a single level-3 child, 1210, which in turn is the only parent at level
                // 4 (1211 to 1215).
                var nonCurrentAssets = new Account
                {
                    AccountCode = "1200",
                    AccountName = "الأصول غير المتداولة",
                    AccountType = "Asset",
                    ParentAccountId = assets.AccountId,
                    Level = 2,
                    Balance = 0
                };
                // Eight level-3 rows, 2110 through 2180, hang under 2100.
                var currentLiabilities = new Account
                {
                    AccountCode = "2100",
                    AccountName = "الخصوم المتداولة",  // الموردين، مصروفات مستحقة
                    AccountType = "Liability",
                    ParentAccountId = liabilities.AccountId,
                    Level = 2,
                    Balance = 0
                };
                // 2200 gets two level-3 rows, 2210 and 2220.
                var longTermLiabilities = new Account
                {
                    AccountCode = "2200",
                    AccountName = "خصوم طويلة الأجل",  // قروض طويلة الأجل
                    AccountType = "Liability",
                    ParentAccountId = liabilities.AccountId,
                    Level = 2,
                    Balance = 0
                };
                // The four equity rows 3100 to 3400 all point to the 3000 root and receive no
                // children later, so they are leaves of the tree.
                var capital = new Account
                {
                    AccountCode = "3100",
                    AccountName = "رأس المال",
                    AccountType = "Equity",
                    ParentAccountId = equity.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var drawings = new Account
                {
                    AccountCode = "3200",
                    AccountName = "المسحوبات",
                    AccountType = "Equity",
                    ParentAccountId = equity.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var retainedEarnings = new Account
                {
                    AccountCode = "3300",
                    AccountName = "الأرباح المحتجزة",
                    AccountType = "Equity",
                    ParentAccountId = equity.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var netProfitOrLoss = new Account
                {
                    AccountCode = "3400",
                    AccountName = "صافي الربح / الخسارة",
                    AccountType = "Equity",
                    ParentAccountId = equity.AccountId,
                    Level = 2,
                    Balance = 0
                };
                // 4100 to 4300 share the Revenue type and the 4000 parent, and like the equity
                // rows they have no level-3 children.
                var salesRevenue = new Account
                {
                    AccountCode = "4100",
                    AccountName = "إيرادات المبيعات",
                    AccountType = "Revenue",
                    ParentAccountId = revenue.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var serviceRevenue = new Account
                {
                    AccountCode = "4200",
                    AccountName = "إيرادات خدمات",
                    AccountType = "Revenue",
                    ParentAccountId = revenue.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var otherRevenue = new Account
                {
                    AccountCode = "4300",
                    AccountName = "إيرادات أخرى",
                    AccountType = "Revenue",
                    ParentAccountId = revenue.AccountId,
                    Level = 2,
                    Balance = 0
                };

                // AccountType "Contra Revenue" is a value none of the roots use. Code that groups
                // accounts by AccountType therefore sees 4400 apart from 4000's "Revenue",
                // although it sits under 4000 in the tree.
                var salesDiscounts = new Account
                {
                    AccountCode = "4400",
                    AccountName = "خصومات المبيعات",
                    AccountType = "Contra Revenue",
                    ParentAccountId = revenue.AccountId,
                    Level = 2,
                    Balance = 0
                };
                // 5100 to 5500 are the expense groups. Each gets level-3 rows that share its first
                // two digits, for example 5110 and 5120 under 5100, and 5510 to 5530 under 5500.
                var costOfGoodsSold = new Account
                {
                    AccountCode = "5100",
                    AccountName = "تكلفة البضاعة المباعة",
                    AccountType = "Expense",
                    ParentAccountId = expenses.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var operatingExpenses = new Account
                {
                    AccountCode = "5200",
                    AccountName = "المصاريف التشغيلية",
                    AccountType = "Expense",
                    ParentAccountId = expenses.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var adminExpenses = new Account
                {
                    AccountCode = "5300",
                    AccountName = "المصاريف الإدارية والعمومية",
                    AccountType = "Expense",
                    ParentAccountId = expenses.AccountId,
                    Level = 2,
                    Balance = 0
                };
                var sellingExpenses = new Account
                {
                    AccountCode = "5400",
                    AccountName = "مصاريف التسويق والبيع",
                    AccountType = "Expense",
                    ParentAccountId = expenses.AccountId,
                    Level = 2,
                    Balance = 0
                };

                var otherExpenses = new Account
                {
                    AccountCode = "5500",
                    AccountName = "مصاريف أخرى",
                    AccountType = "Expense",
                    ParentAccountId = expenses.AccountId,
                    Level = 2,
                    Balance = 0
                };
                // All 17 level-2 rows are added together, since each references only a root saved
                // above and never another level-2 row.
                context.Accounts.AddRange(
                    currentAssets,
                    nonCurrentAssets,
                    currentLiabilities,
                    longTermLiabilities,
                    capital,
                    drawings,
                    retainedEarnings,
                    netProfitOrLoss,
                    salesRevenue,
                    serviceRevenue,
                    otherRevenue,
                    salesDiscounts,
                    costOfGoodsSold,
                    operatingExpenses,
                    adminExpenses,
                    sellingExpenses,
                    otherExpenses
                );

                // This save supplies the level-2 ids that the level-3 rows read, such as
                // currentAssets.AccountId and costOfGoodsSold.AccountId. If the level-3 objects
                // were built before this line, they would copy those ids as they stood before the
                // save.
                context.SaveChanges();
                // Gathers the 36 level-3 rows for a single AddRange. Most are never stored in a
                // named variable, because nothing built afterwards needs their ids.
                var thirdLevelAccounts = new List<Account>();

                // حسابات الفرع الأول للأصول (1110 - 1130)
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1110",
                    AccountName = "الصندوق",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1120",
                    AccountName = "البنك",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1130",
                    AccountName = "العملاء",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // حسابات أخرى للأصول المتداولة
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1140",
                    AccountName = "أوراق قبض",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // Like the other children of 1100, this row takes its parent id from
                // currentAssets, which is valid only because of the save after the level-2 batch.
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1150",
                    AccountName = "مخزون بضائع",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1160",
                    AccountName = "مصاريف مدفوعة مقدماً",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1170",
                    AccountName = "سلف موظفين",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "1180",
                    AccountName = "تأمينات مدفوعة",
                    AccountType = "Asset",
                    ParentAccountId = currentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // حسابات الخصوم المتداولة (2110 - 2170)
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2110",
                    AccountName = "الموردين",
                    AccountType = "Liability",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2120",
                    AccountName = "أوراق دفع",
                    AccountType = "Liability",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2130",
                    AccountName = "مصروفات مستحقة",
                    AccountType = "Liability",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // حسابات أخرى للخصوم المتداولة
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2140",
                    AccountName = "إيرادات مقدمة",
                    AccountType = "Liability",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2150",
                    AccountName = "أمانات للغير",
                    AccountType = "Liability",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2160",
                    AccountName = "ضريبة القيمة المضافة - مدخلات",
                    AccountType = "Asset",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2170",
                    AccountName = "رواتب مستحقة",
                    AccountType = "Liability",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });
                // 2180 is the last of the eight rows whose parent is 2100.
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2180",
                    AccountName = "قروض قصيرة الأجل",
                    AccountType = "Liability",
                    ParentAccountId = currentLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });


                // حسابات الخصوم طويلة الأجل (2210 - 2220)
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2210",
                    AccountName = "قروض طويلة الأجل",
                    AccountType = "Liability",
                    ParentAccountId = longTermLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // حسابات أخرى للخصوم طويلة الأجل
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "2220",
                    AccountName = "التزامات طويلة الأجل أخرى",
                    AccountType = "Liability",
                    ParentAccountId = longTermLiabilities.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // حسابات المصاريف (5110 - 5530)
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5110",
                    AccountName = "مشتريات",
                    AccountType = "Expense",
                    ParentAccountId = costOfGoodsSold.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // The two rows under 5100 (5110 and 5120) are the only level-3 children of the
                // cost-of-goods group.
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5120",
                    AccountName = "مصاريف نقل المشتريات",
                    AccountType = "Expense",
                    ParentAccountId = costOfGoodsSold.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // 5210 to 5250 form the five children of 5200, the largest expense group at this
                // level.
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5210",
                    AccountName = "رواتب وأجور",
                    AccountType = "Expense",
                    ParentAccountId = operatingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5220",
                    AccountName = "إيجار",
                    AccountType = "Expense",
                    ParentAccountId = operatingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5230",
                    AccountName = "كهرباء وماء",
                    AccountType = "Expense",
                    ParentAccountId = operatingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5240",
                    AccountName = "صيانة وإصلاح",
                    AccountType = "Expense",
                    ParentAccountId = operatingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5250",
                    AccountName = "هاتف وإنترنت",
                    AccountType = "Expense",
                    ParentAccountId = operatingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // 5310 to 5340 hang under 5300, following the same pattern of the parent's first
                // two digits plus a running third digit.
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5310",
                    AccountName = "قرطاسية ومطبوعات",
                    AccountType = "Expense",
                    ParentAccountId = adminExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5320",
                    AccountName = "رسوم حكومية وتراخيص",
                    AccountType = "Expense",
                    ParentAccountId = adminExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5330",
                    AccountName = "مصاريف بنكية",
                    AccountType = "Expense",
                    ParentAccountId = adminExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5340",
                    AccountName = "ضيافة ونثريات",
                    AccountType = "Expense",
                    ParentAccountId = adminExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // 5410 to 5430 take sellingExpenses as parent, so they also depend on the level-2
                // save.
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5410",
                    AccountName = "إعلانات وحملات تسويقية",
                    AccountType = "Expense",
                    ParentAccountId = sellingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5420",
                    AccountName = "عمولات مبيعات",
                    AccountType = "Expense",
                    ParentAccountId = sellingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5430",
                    AccountName = "تعبئة وتغليف",
                    AccountType = "Expense",
                    ParentAccountId = sellingExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // 5510 to 5530 close the expense branch under 5500.
                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5510",
                    AccountName = "خسائر فروقات عملة",
                    AccountType = "Expense",
                    ParentAccountId = otherExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5520",
                    AccountName = "خسائر تالف وفاقد",
                    AccountType = "Expense",
                    ParentAccountId = otherExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                thirdLevelAccounts.Add(new Account
                {
                    AccountCode = "5530",
                    AccountName = "غرامات ومخالفات",
                    AccountType = "Expense",
                    ParentAccountId = otherExpenses.AccountId,
                    Level = 3,
                    Balance = 0
                });

                // fixedAssets is kept in a variable, unlike the other level-3 rows, because the
                // level-4 rows below need its AccountId after it has been saved.
                var fixedAssets =
                new Account
                {
                    AccountCode = "1210",
                    AccountName = "الأصول الثابتة",
                    AccountType = "Asset",
                    ParentAccountId = nonCurrentAssets.AccountId,
                    Level = 3,
                    Balance = 0
                };

                // Its place at the end of the list only affects insert order. What the level-4
                // rows need is that it belongs to the batch saved next.
                thirdLevelAccounts.Add(fixedAssets);


                // All 36 level-3 rows, fixedAssets among them, go in one batch. Each refers only
                // to a level-2 parent already saved.
                context.Accounts.AddRange(thirdLevelAccounts);
                // After this call, fixedAssets.AccountId holds the key assigned on insert, and all
                // five level-4 rows copy it. Building them before this line would give them the
                // pre-save value.
                context.SaveChanges();
                // Level 4 holds only 1211 to 1215. They keep 1210's first three digits and vary
                // the last one.
                var fourthLevelAccounts = new List<Account>();

                // حسابات الأصول الثابتة (الفرع الرابع)
                fourthLevelAccounts.Add(new Account
                {
                    AccountCode = "1211",
                    AccountName = "مباني",
                    AccountType = "Asset",
                    ParentAccountId = fixedAssets.AccountId,
                    Level = 4,
                    Balance = 0
                });

                fourthLevelAccounts.Add(new Account
                {
                    AccountCode = "1212",
                    AccountName = "آلات",
                    AccountType = "Asset",
                    ParentAccountId = fixedAssets.AccountId,
                    Level = 4,
                    Balance = 0
                });

                fourthLevelAccounts.Add(new Account
                {
                    AccountCode = "1213",
                    AccountName = "سيارات",
                    AccountType = "Asset",
                    ParentAccountId = fixedAssets.AccountId,
                    Level = 4,
                    Balance = 0
                });

                fourthLevelAccounts.Add(new Account
                {
                    AccountCode = "1214",
                    AccountName = "أثاث ومفروشات",
                    AccountType = "Asset",
                    ParentAccountId = fixedAssets.AccountId,
                    Level = 4,
                    Balance = 0
                });

                fourthLevelAccounts.Add(new Account
                {
                    AccountCode = "1215",
                    AccountName = "أجهزة كمبيوتر",
                    AccountType = "Asset",
                    ParentAccountId = fixedAssets.AccountId,
                    Level = 4,
                    Balance = 0
                });

                // The last batch. No later code reads these rows' ids, so this save only has to
                // write them.
                context.Accounts.AddRange(fourthLevelAccounts);
                // Once this returns, the table holds all 63 accounts, and any later call finds
                // rows and skips the whole block.
                context.SaveChanges();
            }
        }
    }
}
