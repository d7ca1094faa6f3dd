/*
 * Returns localized interface text: each key maps to one array of translations, and Get turns a
 * language code into an index into that array. Unknown languages fall back to English and unknown
 * keys come back unchanged, so a caller gets a displayable string for any non-null key.
 */
namespace Theater.Windows.Services;

/// <summary>
/// Holds no state apart from the static table, which is built once and only read afterwards by Get.
/// </summary>
public static class UiText
{
    /// <summary>
    /// Each row must have five entries in the order English, Russian, French, German, Simplified
    /// Chinese, matching the indices chosen in Get; a shorter row would throw
    /// IndexOutOfRangeException for the later languages. Rows are added through the indexer
    /// initializer, so a key written twice keeps only its last row rather than failing at startup.
    /// Keys use the default ordinal, case-sensitive comparer, so "Save" and "save" are different
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, string[]> Values = new()
    {
        ["licensing"] = ["License…", "Лицензия…", "Licence…", "Lizenz…", "许可证…"],
        ["demoRestrictions"] = ["Unlimited demo: project saving is disabled; the first two configured projectors are available. Activate a license to remove these restrictions.",
            "Демо без ограничения времени: сохранение проектов недоступно, доступны первые два настроенных проектора. Активация снимает эти ограничения.",
            "Démo sans limite de temps : sauvegarde désactivée ; les deux premiers projecteurs configurés sont disponibles. Activez une licence pour lever ces restrictions.",
            "Zeitlich unbegrenzte Demo: Projekte können nicht gespeichert werden; die ersten zwei konfigurierten Projektoren sind verfügbar. Eine Lizenz hebt diese Einschränkungen auf.",
            "演示不限时：无法保存项目，仅可使用前两台已配置的投影机。激活许可证可解除这些限制。"],
        ["demoSaveBlocked"] = ["Project saving is unavailable in demo. Activate a license to save your changes.",
            "В демо сохранение проекта недоступно. Активируйте лицензию, чтобы сохранить изменения.",
            "Sauvegarde indisponible en démo. Activez une licence pour enregistrer vos modifications.",
            "Speichern ist in der Demo nicht verfügbar. Aktivieren Sie eine Lizenz, um Änderungen zu speichern.",
            "演示模式无法保存项目。请激活许可证以保存更改。"],
        ["projectorNotConfigured"] = ["Projector is not configured. Set its address in Settings → Projectors.",
            "Проектор не настроен. Укажите адрес в Настройки → Проекторы.",
            "Projecteur non configuré. Indiquez son adresse dans les paramètres des projecteurs.",
            "Projektor nicht konfiguriert. Geben Sie seine Adresse in den Projektoreinstellungen ein.",
            "投影机尚未配置。请在投影机设置中填写地址。"],
        ["projectorUnavailable"] = ["Unavailable", "Недоступен", "Indisponible", "Nicht verfügbar", "不可用"],
        ["demoProjectorBlocked"] = ["Only two configured projectors are available in demo. Activate a license to access the others. Empty slots cannot receive commands.",
            "В демо доступны только два проектора. Для доступа к остальным активируйте лицензию. Пустые слоты не принимают команды.",
            "La démo autorise seulement deux projecteurs configurés. Activez une licence pour accéder aux autres.",
            "Die Demo erlaubt nur zwei konfigurierte Projektoren. Aktivieren Sie eine Lizenz für die übrigen.",
            "演示模式仅支持两台已配置的投影机。请激活许可证以访问其他投影机。"],
        ["demo"] = ["Demo", "Демо", "Démo", "Demo", "试用"],
        ["licenseActive"] = ["License active", "Лицензия активна", "Licence active", "Lizenz aktiv", "许可证已激活"],
        ["buyLicense"] = ["Buy license", "Купить лицензию", "Acheter une licence", "Lizenz kaufen", "购买许可证"],
        ["saveRequest"] = ["Save activation request", "Сохранить запрос активации", "Enregistrer la demande d’activation", "Aktivierungsanfrage speichern", "保存激活请求"],
        ["importLicense"] = ["Import license", "Импортировать лицензию", "Importer la licence", "Lizenz importieren", "导入许可证"],
        ["retryLicense"] = ["Retry verification", "Повторить проверку", "Réessayer la vérification", "Prüfung wiederholen", "重新验证"],
        ["licenseInstructions"] = ["Save an activation request on this computer. Contact the owner using Buy license and send the .theaterrequest file. After payment confirmation, import the .theaterlicense file you receive. Activation works offline and applies to this Windows user on this device. Keep using the same account after updates.",
            "Сохраните запрос активации на этом компьютере. Свяжитесь с владельцем через «Купить лицензию» и передайте файл .theaterrequest. После подтверждения оплаты импортируйте полученный файл .theaterlicense. Активация работает офлайн для текущего пользователя Windows на этом устройстве. После обновления используйте ту же учётную запись.",
            "Enregistrez une demande sur cet ordinateur. Contactez le propriétaire via Acheter une licence et envoyez le fichier .theaterrequest. Après confirmation du paiement, importez le fichier .theaterlicense reçu. L’activation fonctionne hors ligne pour cet utilisateur Windows sur cet appareil. Conservez le même compte après les mises à jour.",
            "Speichern Sie auf diesem Computer eine Aktivierungsanfrage. Kontaktieren Sie den Eigentümer über Lizenz kaufen und senden Sie die .theaterrequest-Datei. Importieren Sie nach Zahlungsbestätigung die erhaltene .theaterlicense-Datei. Die Offline-Aktivierung gilt für diesen Windows-Benutzer auf diesem Gerät. Verwenden Sie nach Updates dasselbe Konto.",
            "在此电脑上保存激活请求。通过“购买许可证”联系所有者并发送 .theaterrequest 文件。付款确认后，导入收到的 .theaterlicense 文件。激活可离线使用，仅适用于此设备上的当前 Windows 用户。更新后请使用相同账户。"],
        ["licenseErrorMalformed"] = ["Invalid or damaged license file. Select a .theaterlicense file, not a request or key.",
            "Неверный тип или повреждённый файл. Выберите .theaterlicense, а не запрос или ключ.",
            "Fichier invalide ou endommagé. Sélectionnez un fichier .theaterlicense, pas une demande ou une clé.",
            "Ungültige oder beschädigte Datei. Wählen Sie .theaterlicense, keine Anfrage oder Schlüsseldatei.",
            "许可证文件无效或损坏。请选择 .theaterlicense 文件，而非请求或密钥。"],
        ["licenseErrorUnsupported"] = ["Unsupported license version, product, entitlement or binding.",
            "Неизвестная версия, продукт, право или метод привязки лицензии.",
            "Version, produit, droit ou liaison non pris en charge.",
            "Nicht unterstützte Version, Produkt, Berechtigung oder Gerätebindung.",
            "不支持的许可证版本、产品、权限或设备绑定方式。"],
        ["licenseErrorSignature"] = ["Unknown issuer or invalid signature. Request the original license file from the owner.",
            "Неизвестный издатель или неверная подпись. Запросите исходный файл лицензии у владельца.",
            "Émetteur inconnu ou signature invalide. Demandez le fichier original au propriétaire.",
            "Unbekannter Aussteller oder ungültige Signatur. Fordern Sie die Originaldatei beim Eigentümer an.",
            "未知发行者或签名无效。请向所有者索取原始许可证文件。"],
        ["licenseErrorDevice"] = ["This license belongs to another device or platform.",
            "Лицензия выдана для другого устройства или платформы.",
            "Cette licence appartient à un autre appareil ou système.",
            "Diese Lizenz gehört zu einem anderen Gerät oder Betriebssystem.",
            "此许可证属于其他设备或平台。"],
        ["licenseErrorMissingKey"] = ["The device key is missing. Use the original Windows account. After TPM reset or Windows reinstallation, contact the owner for reissue. No saved license was deleted.",
            "Ключ устройства отсутствует. Используйте прежнюю учётную запись Windows. После очистки TPM или переустановки Windows обратитесь к владельцу для перевыпуска. Сохранённая лицензия не удалена.",
            "Clé de l’appareil absente. Utilisez le compte Windows d’origine. Après réinitialisation TPM ou réinstallation Windows, contactez le propriétaire. La licence enregistrée n’a pas été supprimée.",
            "Geräteschlüssel fehlt. Verwenden Sie das ursprüngliche Windows-Konto. Nach TPM-Reset oder Windows-Neuinstallation ist eine Neuausstellung erforderlich. Die gespeicherte Lizenz wurde nicht gelöscht.",
            "设备密钥缺失。请使用原 Windows 账户。重置 TPM 或重装 Windows 后，请联系所有者重新发行许可证。已保存的许可证未被删除。"],
        ["licenseErrorProvider"] = ["CNG/TPM or the hardware identifier is unavailable. Check access and retry. Keys and licenses have been preserved; no software fallback was forced.",
            "CNG/TPM или идентификатор оборудования недоступен. Проверьте доступ и повторите проверку. Ключи и лицензия сохранены; принудительный переход на software не выполнен.",
            "CNG/TPM ou l’identifiant matériel est indisponible. Vérifiez l’accès et réessayez. Les clés et la licence sont conservées.",
            "CNG/TPM oder Hardwarekennung nicht verfügbar. Prüfen Sie den Zugriff und versuchen Sie es erneut. Schlüssel und Lizenz bleiben erhalten.",
            "CNG/TPM 或硬件标识不可用。请检查权限并重试。密钥和许可证已保留，未强制切换到软件模式。"],
        ["licenseErrorStorage"] = ["Could not read or save the license/request. Check folder permissions and free space. Existing activation has been preserved.",
            "Не удалось прочитать или сохранить лицензию/запрос. Проверьте права на папку и свободное место. Прежняя активация сохранена.",
            "Impossible de lire ou enregistrer la licence/demande. Vérifiez les droits et l’espace libre. L’activation existante est conservée.",
            "Lizenz/Anfrage konnte nicht gelesen oder gespeichert werden. Prüfen Sie Ordnerrechte und freien Speicher. Die bisherige Aktivierung bleibt erhalten.",
            "无法读取或保存许可证/请求。请检查文件夹权限和可用空间。现有激活已保留。"],
        ["licenseErrorConfiguration"] = ["The production issuer public key is not configured. Obtain a corrected build from the owner.",
            "Публичный production-ключ издателя не настроен. Получите исправленную сборку у владельца.",
            "La clé publique de production n’est pas configurée. Demandez une version corrigée au propriétaire.",
            "Öffentlicher Produktionsschlüssel fehlt. Fordern Sie eine korrigierte Version beim Eigentümer an.",
            "尚未配置发行者的生产公钥。请向所有者获取修正后的版本。"],
        ["file"] = ["File", "Файл", "Fichier", "Datei", "文件"],
        ["new"] = ["New from Arena…", "Создать из Arena…", "Créer depuis Arena…", "Aus Arena erstellen…", "从 Arena 新建…"],
        ["open"] = ["Open Composition…", "Открыть композицию…", "Ouvrir la composition…", "Komposition öffnen…", "打开合成…"],
        ["save"] = ["Save", "Сохранить", "Enregistrer", "Speichern", "保存"], ["saveAs"] = ["Save As…", "Сохранить как…", "Enregistrer sous…", "Speichern unter…", "另存为…"],
        ["score"] = ["Score", "Партитура", "Conduite", "Partitur", "场记"],
        ["import"] = ["Import Text Score…", "Импортировать партитуру из текста…", "Importer la conduite texte…", "Textpartitur importieren…", "导入文本场记…"],
        ["importNotes"] = ["Import from Arena Notes…", "Импортировать из Notes Arena…", "Importer depuis les Notes Arena…", "Aus Arena Notes importieren…", "从 Arena Notes 导入…"],
        ["export"] = ["Export Score…", "Экспортировать партитуру…", "Exporter la partition…", "Partitur exportieren…", "导出台本…"],
        ["jump"] = ["JUMP", "ПЕРЕЙТИ", "JUMP", "SPRUNG", "跳转"],
        ["playback"] = ["Playback", "Воспроизведение", "Lecture", "Wiedergabe", "播放"],
        ["cueAbove"] = ["Select Cue Above", "Выбрать Кью выше", "Sélectionner le Cue précédent", "Cue darüber auswählen", "选择上一个 Cue"],
        ["cueBelow"] = ["Select Cue Below", "Выбрать Кью ниже", "Sélectionner le Cue suivant", "Cue darunter auswählen", "选择下一个 Cue"],
        ["cues"] = ["CUES", "РЕПЛИКИ", "CUES", "CUES", "CUE 列表"], ["exit"] = ["Exit", "Выход", "Quitter", "Beenden", "退出"],
        ["composition"] = ["Composition", "Композиция", "Composition", "Komposition", "合成"],
        ["sync"] = ["Synchronize with Arena", "Синхронизировать с Arena", "Synchroniser avec Arena", "Mit Arena synchronisieren", "与 Arena 同步"],
        ["connection"] = ["Arena Connection…", "Подключение к Arena…", "Connexion Arena…", "Arena-Verbindung…", "Arena 连接…"],
        ["settings"] = ["Settings", "Настройки", "Réglages", "Einstellungen", "设置"],
        ["projectors"] = ["Projectors…", "Проекторы…", "Projecteurs…", "Projektoren…", "投影机…"],
        ["projectorsPanel"] = ["PROJECTORS", "ПРОЕКТОРЫ", "PROJECTEURS", "PROJEKTOREN", "投影机"],
        ["projectorHint"] = ["green — open  ·  red — closed", "зелёный — открыт  ·  красный — закрыт", "vert — ouvert  ·  rouge — fermé", "grün — offen  ·  rot — geschlossen", "绿色 — 打开  ·  红色 — 关闭"],
        ["keyboardShortcuts"] = ["Keyboard Shortcuts…", "Горячие клавиши…", "Raccourcis clavier…", "Tastenkürzel…", "键盘快捷键…"],
        ["keyboardRecorderHint"] = ["Assign any key or chord. To use a modifier alone, press and release it.", "Можно назначить любую клавишу или сочетание. Чтобы назначить один модификатор, нажмите и отпустите его.", "Assignez n’importe quelle touche ou combinaison. Pour un modificateur seul, appuyez puis relâchez-le.", "Beliebige Taste oder Kombination zuweisen. Für eine einzelne Modifikatortaste diese drücken und loslassen.", "可指定任意按键或组合键。若仅使用修饰键，请按下后松开。"],
        ["keyboardDuplicateHint"] = ["Assigning a shortcut already in use clears its previous assignment.", "Если сочетание уже используется, прежнее назначение будет очищено.", "Un raccourci déjà utilisé efface son ancienne affectation.", "Ein bereits verwendetes Kürzel löscht seine vorherige Zuweisung.", "指定已占用的快捷键会清除原来的指定。"],
        ["pressAnyKey"] = ["Press a key…", "Нажмите клавишу…", "Appuyez sur une touche…", "Taste drücken…", "请按键…"],
        ["releaseModifier"] = ["Release the modifier to assign it, or press another key for a chord…", "Отпустите модификатор, чтобы назначить его, или нажмите другую клавишу для сочетания…", "Relâchez le modificateur pour l’assigner, ou appuyez sur une autre touche pour une combinaison…", "Modifikatortaste loslassen, um sie zuzuweisen, oder eine weitere Taste für eine Kombination drücken…", "松开修饰键以指定它，或按另一个键组成组合键…"],
        ["assign"] = ["Assign", "Назначить", "Assigner", "Zuweisen", "指定"], ["clear"] = ["Clear", "Очистить", "Effacer", "Löschen", "清除"],
        ["restoreDefaults"] = ["Restore Defaults", "Вернуть стандартные", "Rétablir les valeurs par défaut", "Standardwerte", "恢复默认值"],
        ["cancel"] = ["Cancel", "Отмена", "Annuler", "Abbrechen", "取消"], ["close"] = ["Close", "Закрыть", "Fermer", "Schließen", "关闭"], ["midi"] = ["MIDI…", "MIDI…", "MIDI…", "MIDI…", "MIDI…"],
        ["language"] = ["Language", "Язык", "Langue", "Sprache", "语言"],
        ["help"] = ["Help", "Справка", "Aide", "Hilfe", "帮助"], ["instructions"] = ["Instructions", "Инструкция", "Instructions", "Anleitung", "使用说明"], ["about"] = ["About Theater", "О приложении Theater", "À propos de Theater", "Über Theater", "关于 Theater"],
        ["editor"] = ["Cue name and text", "Название Кью и реплика", "Nom et texte de la cue", "Cue-Name und Text", "Cue 名称与台词"], ["actions"] = ["Actions", "Действия", "Actions", "Aktionen", "动作"],
        ["apply"] = ["Apply", "Применить", "Appliquer", "Anwenden", "应用"],
        ["viewerSettings"] = ["Viewer and Displays…", "Вьювер и дисплеи…", "Viewer et écrans…", "Viewer und Displays…", "监视器与显示器…"],
        ["viewers"] = ["Viewers", "Окон", "Viewers", "Viewer", "窗口"],
        ["addImage"] = ["Add image…", "Добавить изображение…", "Ajouter une image…", "Bild hinzufügen…", "添加图像…"],
        ["visualImage"] = ["Visual cue image", "Визуальная подсказка", "Image d’aide visuelle", "Visueller Cue-Hinweis", "视觉提示图像"],
        ["preview"] = ["NEXT COLUMN PREVIEW", "ПРЕВЬЮ СЛЕДУЮЩЕЙ COLUMN", "APERÇU DE LA COLUMN SUIVANTE", "VORSCHAU DER NÄCHSTEN COLUMN", "下一 COLUMN 预览"],
        ["viewer"] = ["PROGRAM / ADVANCED OUTPUT", "PROGRAM / ADVANCED OUTPUT", "PROGRAMME / ADVANCED OUTPUT", "PROGRAMM / ADVANCED OUTPUT", "PROGRAM / ADVANCED OUTPUT"],
        ["subtitle"] = ["Theater cue control for Arena", "Театральное управление Кью для Arena", "Contrôle de cues pour Arena", "Theater-Cue-Steuerung für Arena", "Arena 剧场 Cue 控制"],
        ["create"] = ["Create from running Arena", "Создать из запущенной Arena", "Créer depuis Arena en cours", "Aus laufender Arena erstellen", "从正在运行的 Arena 新建"]
    };

    /// <summary>
    /// Looks the key up once and indexes the row by language; neither argument is trimmed or
    /// case-folded.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Only exact, case-sensitive codes match: Get("save", "de") gives index 3 and "Speichern",
        // while "de-DE", "ZH-HANS", "en" or null all fall to index 0, English.
        var index = language switch { "ru" => 1, "fr" => 2, "de" => 3, "zh-Hans" => 4, _ => 0 };
        // A missing key returns the key text itself, e.g. Get("noSuchKey", "ru") yields
        // "noSuchKey", which keeps untranslated keys visible on screen; a null key throws
        // ArgumentNullException from TryGetValue.
        return Values.TryGetValue(key, out var values) ? values[index] : key;
    }
}
