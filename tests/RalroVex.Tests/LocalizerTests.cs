/*
 * Checks Localizer with Russian source strings. Whole titles are translated to English and
 * Ukrainian, and so are lines with filled-in values, where the values stay as they are. In
 * multi-line text only the known first line is translated and the rest is kept. Russian returns
 * the source text unchanged, and a language chosen with Set is stored under XDG_DATA_HOME and read
 * back on the next Initialize.
 */
using System;
using System.IO;
using RalroVex;
using Xunit;

public class LocalizerTests {
	[Fact]
	public void TranslatesTitlesPlaceholdersAndLinesFromTheShippedTable() {
		Localizer.Initialize(false, "en");
		Assert.Equal("Shop restore — BelvaRia CRM WIN", Localizer.Translate("Восстановление магазина — BelvaRia CRM WIN"));
		Assert.Equal("Backup verified. Products: 12 · Orders: 3 · Currency: UAH", Localizer.Translate("Копия проверена. Товаров: 12 · Заказов: 3 · Валюта: UAH"));
		Localizer.Initialize(false, "uk");
		Assert.Equal("Відновлення магазину — BelvaRia CRM WIN", Localizer.Translate("Восстановление магазина — BelvaRia CRM WIN"));
		// The value after the colon is kept untranslated while the known prefix is translated.
		Assert.Equal("Стан служби: Paused", Localizer.Translate("Состояние службы: Paused"));
		// Text after the newline, here an exception dump, passes through unchanged.
		Assert.Equal("Відновлення не завершено. Сервер повернуто до вихідних даних.\nSystem.Exception: boom", Localizer.Translate("Восстановление не завершено. Сервер возвращён к исходным данным.\nSystem.Exception: boom"));
		Localizer.Initialize(false, "ru");
		Assert.Equal("Восстановление магазина — BelvaRia CRM WIN", Localizer.Translate("Восстановление магазина — BelvaRia CRM WIN"));
	}

	[Fact]
	public void SetKeepsTheChoiceForTheNextStart() {
		string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		// Pointing XDG_DATA_HOME at a fresh folder means no earlier preference exists, and the
		// saved file can be found afterwards.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
		Localizer.Initialize(true);
		// The test expects "uk" when nothing has been stored yet.
		Assert.Equal("uk", Localizer.Current);
		Localizer.Set("en");
		Localizer.Initialize(true);
		Assert.Equal("en", Localizer.Current);
		Assert.Equal("Save", Localizer.Translate("Сохранить"));
		Assert.True(File.Exists(Path.Combine(home, "BelvaRiaCRMCommercial", "preferences.json")));
	}
}
