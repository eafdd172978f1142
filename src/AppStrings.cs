using System;
using QuavaRix.Services;

namespace QuavaRix
{
    /// <summary>
    /// Контактные данные компании и справочная информация о программе.
    /// </summary>
    internal static class AppStrings
    {
        // ── Производитель ────────────────────────────────────────────────
        public const string Copyright      = "© 1993–2026 Компания «Нордметрика»";
        public const string CompanyFull    = "Компания «Нордметрика»";
        public const string CompanyShort   = "Нордметрика";
        public const string CompanySubline = "Производство и поддержка влагомеров";

        // ── Контакты ────────────────────────────────────────────────────
        public const string Phone1   = "+7 (800) 555-01-01";
        /// <summary>
        /// The VCard below repeats both phone numbers in digits-only form, so changing a number
        /// here also needs the matching TEL line changed.
        /// </summary>
        public const string Phone2   = "+7 (900) 555-01-02";
        public const string Email    = "info@nordmetrika.example";
        /// <summary>
        /// EmailUrl is Email with the mailto: scheme in front, and the VCard EMAIL line repeats the
        /// address; these three must stay in step.
        /// </summary>
        public const string EmailUrl = "mailto:info@nordmetrika.example";
        public const string Website  = "nordmetrika.example";
        /// <summary>
        /// Each website pair has a bare form for display and a full https form for opening; the
        /// VCard URL line repeats the home address.
        /// </summary>
        public const string WebsiteUrl = "https://nordmetrika.example/";
        public const string WebsiteSwPage = "nordmetrika.example/programmnoe-obespechenie";
        public const string WebsiteSwUrl  = "https://nordmetrika.example/programmnoe-obespechenie";

        // ── vCard (QR-код) ───────────────────────────────────────────
        // Стандартный формат vCard 3.0 — визитка с телефонами, email, URL.
        public const string VCard =
            "BEGIN:VCARD\r\n" +
            "VERSION:3.0\r\n" +
            "FN:Нордметрика\r\n" +
            "ORG:Компания «Нордметрика»\r\n" +
            "TEL;TYPE=WORK,VOICE:+78005550101\r\n" +
            "TEL;TYPE=CELL:+79005550102\r\n" +
            "URL:https://nordmetrika.example/\r\n" +
            "EMAIL:info@nordmetrika.example\r\n" +
            "END:VCARD";

        // ── Тексты тултипов верха окна ──────────────────────────────
        public const string TipAutoSaveAll  = "Настроить авто-запись для всех приборов поочерёдно";
        /// <summary>
        /// The key names in brackets are only part of the tooltip text; nothing here binds those
        /// keys.
        /// </summary>
        public const string TipAutoRecord   = "Исследовать файлы авто-записи CSV  [Ctrl+E]";
        public const string TipProperties     = "Обучение, сайт, информация о программе";
        public const string TipStartAll     = "Запустить опрос всех приборов  [F5]";
        public const string TipStopAll      = "Остановить опрос всех приборов  [F6]";
        public const string TipSettings     = "Открыть настройки  [F4]";
        /// <summary>
        /// Each theme tip's text names the theme opposite to the one in its own name.
        /// </summary>
        public const string TipThemeDark    = "Переключить на светлую тему  [Ctrl+T]";
        public const string TipThemeLight   = "Переключить на тёмную тему  [Ctrl+T]";

        // ── Описание программы ─────────────────────────────────────────
        public const string AppDescription =
            "Программа мониторинга влажности и температуры в режиме реального времени. " +
            "Поддерживает протокол Modbus RTU, работу с несколькими приборами одновременно, " +
            "историю измерений и автоматическую запись данных в CSV-файлы.";

        // ── Версия — один источник правды: UpdateService.CurrentVersion ──────
        public static readonly string Version     = "V" + UpdateService.CurrentVersion;
        /// <summary>
        /// Version gives the short form with a "V" prefix, and VersionLong gives the form with the
        /// Russian word for version.
        /// </summary>
        public static readonly string VersionLong = "Версия " + UpdateService.CurrentVersion;

    }
}
