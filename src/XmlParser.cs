/*
 * Reads and writes the XML that configures the clock window and its themes, pushing every value
 * straight onto the owning Form1. saveConfig and loadConfig round-trip position, scale, sound,
 * theme and dialog settings through config.xml in the working directory, and load runs loadConfig
 * before loadTheme. loadTheme reads the config.xml inside the theme's folder under theme/, sets
 * window size and tray icon, configures the dialog, and turns each itemset child into a Sprite
 * through parseItem, which calls parseSequence and parseDigitItem. The themeDir field, set at the
 * start of loadTheme, is the base for every image and sound path the parse methods open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using System.IO;
using System.Media;
using System.Linq;

namespace Horologram
{
    public class XmlParser
    {
        /// <summary>
        /// Every load method writes its results straight onto this form, and saveConfig reads the
        /// values back from it.
        /// </summary>
        public Form1 ownerForm;
        /// <summary>
        /// Rebuilt by each loadTheme call and handed to the form only once the theme is fully
        /// parsed, so a theme that fails part way leaves the form's previous sprite list in place.
        /// </summary>
        private List<Sprite> tempSpriteList;
        /// <summary>
        /// Base folder of the theme being loaded, ending in a slash. parseDialog, parseItem and
        /// parseSequence append images/ or sounds/ and a file name to it, so they resolve files
        /// correctly only after loadTheme has set it.
        /// </summary>
        private string themeDir;

        public XmlParser(Form1 ownerForm)
        {
            this.ownerForm = ownerForm;
        }

        /// <summary>
        /// Overwrites config.xml in the working directory with the form's current settings. Values
        /// are written with ToString, so booleans become True or False and numbers use the current
        /// culture, which matches the Parse calls in loadConfig as long as the culture is the same
        /// at save and load.
        /// </summary>
        public void saveConfig()
        {
            string uri = "config.xml";
            XmlDocument doc = new XmlDocument();

            XmlElement cfgElem = doc.CreateElement("config");
            doc.AppendChild(cfgElem);

            XmlElement posElem = doc.CreateElement("position");
            posElem.SetAttribute("topmost", ownerForm.TopMost.ToString());
            posElem.SetAttribute("x", ownerForm.Left.ToString());
            posElem.SetAttribute("y", ownerForm.Top.ToString());
            cfgElem.AppendChild(posElem);

            XmlElement scaleElem = doc.CreateElement("scale");
            scaleElem.SetAttribute("value", ownerForm.scale.ToString());
            cfgElem.AppendChild(scaleElem);

            XmlElement soundElem = doc.CreateElement("sound");
            soundElem.SetAttribute("enabled", ownerForm.soundEnabled.ToString());
            cfgElem.AppendChild(soundElem);

            XmlElement themeElem = doc.CreateElement("theme");
            themeElem.SetAttribute("selectable", ownerForm.themeSelectable.ToString());
            // This is the theme folder loadTheme actually used, which may be a fallback rather
            // than the name first configured.
            themeElem.SetAttribute("name", ownerForm.currentTheme);
            cfgElem.AppendChild(themeElem);

            XmlElement dlgElem = doc.CreateElement("dialog");
            dlgElem.SetAttribute("enabled", ownerForm.dialogEnabled.ToString());
            cfgElem.AppendChild(dlgElem);

            doc.Save(uri);
        }

        /// <summary>
        /// Config must be read first because it sets currentTheme, which decides which theme folder
        /// loadTheme opens.
        /// </summary>
        public void load()
        {
            loadConfig();
            loadTheme(ownerForm.currentTheme);
        }

        // 設定ファイルを読み込んで配置を変更する（ウィンドウ位置、大きさ）
        public void loadConfig()
        {
            // A missing file is not an error: the form keeps whatever values it already had, and
            // load still goes on to the theme.
            string uri = "config.xml";
            if (!File.Exists(uri))
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null the document does not fetch external resources such as
            // DTDs while loading.
            doc.XmlResolver = null;
            doc.Load(uri);

            // Only the first config element is read. Every child must be an element, since the
            // foreach casts each child node to XmlElement; children are matched by name, so their
            // order is free and unknown names are ignored.
            XmlElement cfgElem = (XmlElement)doc.GetElementsByTagName("config").Item(0);
            foreach (XmlElement elem in cfgElem.ChildNodes)
            {
                switch (elem.Name)
                {
                    case "position":
                        // Topmost is applied to the message dialog as well as the main window,
                        // keeping both in the same topmost state.
                        ownerForm.TopMost = ownerForm.mDialog.TopMost = bool.Parse(elem.GetAttribute("topmost"));
                        ownerForm.Left = int.Parse(elem.GetAttribute("x"));
                        ownerForm.Top = int.Parse(elem.GetAttribute("y"));
                        break;
                    case "sound":
                        ownerForm.soundEnabled = bool.Parse(elem.GetAttribute("enabled"));
                        break;
                    case "theme":
                        ownerForm.themeSelectable = bool.Parse(elem.GetAttribute("selectable"));
                        ownerForm.currentTheme = elem.GetAttribute("name");
                        break;
                    case "dialog":
                        ownerForm.dialogEnabled = bool.Parse(elem.GetAttribute("enabled"));
                        break;
                    case "scale":
                        ownerForm.scale = double.Parse(elem.GetAttribute("value"));
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Loads one theme and applies it in stages: window size and tray icon, then the dialog,
        /// then itemset sprites, then event schedules, and finally the sorted sprite list and
        /// dialog visibility. If the theme file cannot be loaded, the error is shown and the method
        /// returns before applying any of it.
        /// </summary>
        public void loadTheme(string themeName)
        {
            bool hasDialog = false;
            tempSpriteList = new List<Sprite>();

            // Theme folders are resolved relative to the working directory under theme/.
            themeDir = "theme/" + themeName + "/";
            string uri = themeDir + "config.xml";

            // When the named theme has no config.xml, the first folder under theme/ that has one
            // is chosen and becomes the current theme.
            if (!File.Exists(uri))
            {
                // theme/以下に入っているデータ名を取得する
                string[] themeNames = Directory.GetDirectories("theme/");
                // Directories are tried in the order GetDirectories returns them. The first with a
                // config.xml replaces the form's currentTheme, uri and themeDir together, so later
                // file paths and the next saveConfig use that fallback. If none has one, uri still
                // names the missing file and the Load below fails.
                for (int i = 0; i < themeNames.Length; ++i)
                {
                    string name = Path.GetFileName(themeNames[i]);
                    Console.WriteLine("theme/" + name + "/config.xml");
                    if (File.Exists("theme/" + name + "/config.xml")) // もしあったら現在のスキンに設定
                    {
                        ownerForm.currentTheme = name;
                        uri = "theme/" + name + "/config.xml";
                        themeDir = "theme/" + name + "/";
                        break;
                    }
                }
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Any load error, including the missing file left by a failed fallback or malformed
            // XML, is shown to the user and ends the theme load, leaving the form's sprites, size
            // and icon as they were.
            try
            {
                doc.Load(uri);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Error");
                return;
            }
            // GetElementsByTagName searches the whole document, so this takes the first size
            // element in document order. The window size must therefore appear before any size
            // nested inside dialog or textarea, and a missing element or attribute makes these
            // lines throw.
            XmlElement sizeElem = (XmlElement)doc.GetElementsByTagName("size").Item(0);
            int fWidth = int.Parse(sizeElem.GetAttribute("width"));
            int fHeight = int.Parse(sizeElem.GetAttribute("height"));
            XmlNodeList iconElemList = doc.GetElementsByTagName("icon");
            string iconUri = "";
            // A win or windows icon is taken at once and ends the search. An empty or default
            // platform is kept, but the loop goes on, so a later windows icon still overrides it
            // and, among several defaults, the last wins. For example, default a.png followed by
            // win b.png gives b.png. Any other platform value is skipped.
            foreach (XmlElement icon in iconElemList)
            {
                string platform = icon.GetAttribute("platform");
                if (platform == "win" || platform == "windows")
                {
                    iconUri = icon.InnerText;
                    break;
                }
                else if (platform == "" || platform == "default")
                {
                    iconUri = icon.InnerText;
                }
            }

            if (iconUri == "")
            {
                MessageBox.Show("アイコンファイルが指定されていません", "Error");
                Application.Exit();
            }

            try
            {
                // Icon paths are relative to the theme's images folder. The image must load as a
                // Bitmap because of the cast below; a cast failure, like a missing file, ends in
                // the error message in the catch.
                Image icoImg = Image.FromFile(themeDir + "images/" + iconUri);
                ownerForm.notifyIcon1.Icon = System.Drawing.Icon.FromHandle(((Bitmap)icoImg).GetHicon());
                // アイコンは別のハンドルに写したので、画像ファイルを放す
                icoImg.Dispose();
            }
            catch (Exception)
            {
                MessageBox.Show("アイコンファイルの読み込みに失敗しました。\n" + themeDir + "images/" + iconUri, "Error");
                Application.Exit();
            }

            // ウィンドウサイズを設定する
            ownerForm.setSize(fWidth, fHeight);

            // テーマアイテム情報を読み込む
            XmlNodeList iDialogElem = doc.GetElementsByTagName("dialog");
            if (iDialogElem.Count > 0) // テーマ情報にダイアログタグが指定されている場合
            {
                XmlElement dialogElem = (XmlElement)iDialogElem.Item(0);
                // Dialog settings are applied before any items are parsed, and hasDialog records
                // that the tag was present so the dialog can be shown at the end.
                parseDialog(dialogElem);
                hasDialog = true;
            }

            // itemset is required. Each of its direct children becomes one sprite in document
            // order before sorting, and each child must be an element because of the cast in the
            // foreach.
            XmlElement itemsetElem = (XmlElement)doc.GetElementsByTagName("itemset").Item(0);
            foreach (XmlElement elem in itemsetElem)
            {
                Sprite sprite = parseItem(elem);
                tempSpriteList.Add(sprite);
            }

            // イベントスケジュール情報を読み込む
            XmlNodeList iEventElem = doc.GetElementsByTagName("eventset");
            // eventset is optional. Each child becomes one EventSchedule, which parseEvent appends
            // to the form's eventList; this method does not clear that list first.
            if (iEventElem.Count > 0)
            {
                XmlNodeList eventNodeList = ((XmlElement)iEventElem.Item(0)).ChildNodes;
                foreach (XmlElement eventElem in eventNodeList)
                {
                    parseEvent(eventElem);
                }
            }

            // この時点ではイベントスケジュールを除いてテーマアイテム情報は更新しない

            // 表示順 z-index でソートする
            tempSpriteList = sortSprites(tempSpriteList);
            // The sorted list replaces the form's sprites in a single assignment.
            ownerForm.spriteList = tempSpriteList;

            // The dialog is shown only for themes that declare a dialog element and hidden
            // otherwise, so switching to a theme without one hides a dialog shown by the previous
            // theme.
            if (hasDialog)
            {
                ownerForm.mDialog.Show();
            }
            else
            {
                ownerForm.mDialog.Hide();
            }
        }

        /// <summary>
        /// Applies each child of the theme's dialog element to the form's message dialog. Children
        /// are matched by name, so their order is free and unknown names are ignored; settings a
        /// theme omits are simply not touched here.
        /// </summary>
        public void parseDialog(XmlElement dialogElem)
        {
            XmlNodeList dNodeList = dialogElem.ChildNodes;
            foreach (XmlElement elem in dNodeList)
            {
                switch (elem.Name)
                {
                    case "size":
                        int width = int.Parse(elem.GetAttribute("width"));
                        int height = int.Parse(elem.GetAttribute("height"));
                        ownerForm.mDialog.setDialogSize(width, height);
                        break;
                    case "position":
                        int relX = int.Parse(elem.GetAttribute("x"));
                        int relY = int.Parse(elem.GetAttribute("y"));
                        // The relative offset is stored first and adjustMessageDialogLocation is
                        // called after it, so the adjustment sees the new offset.
                        ownerForm.mDialog.setRelativeLocation(relX, relY);
                        ownerForm.adjustMessageDialogLocation();
                        break;
                    case "layout":
                        string dSide = elem.GetAttribute("side");
                        string dSpacing = elem.GetAttribute("spacing");
                        // Both layout attributes are optional; an empty one leaves the dialog's
                        // spacing or side as it was. Side is stored as given, without checking its
                        // value.
                        if (dSpacing != "")
                        {
                            ownerForm.mDialog.spacing = int.Parse(dSpacing);
                        }
                        if (dSide != "")
                        {
                            ownerForm.mDialog.side = dSide;
                        }
                        break;
                    case "image":
                        // The file name is resolved under the theme's images folder, the same
                        // folder used for item images.
                        Image dialogImg = Image.FromFile(themeDir + "images/" + elem.InnerText);
                        ownerForm.mDialog.setBackgroundImage(dialogImg);
                        break;
                    case "textarea":
                         parseTextarea(elem);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the textarea child of the dialog element: size, position and font, each matched
        /// by name. Unknown children and unknown font attributes are ignored.
        /// </summary>
        public void parseTextarea(XmlElement textareaElem)
        {
            XmlNodeList tNodeList = textareaElem.ChildNodes;
            foreach (XmlElement elem in tNodeList)
            {
                switch (elem.Name)
                {
                    case "size":
                        int taWidth = int.Parse(elem.GetAttribute("width"));
                        int taHeight = int.Parse(elem.GetAttribute("height"));
                        ownerForm.mDialog.setTextareaSize(taWidth, taHeight);
                        break;
                    case "position":
                        int taRelX = int.Parse(elem.GetAttribute("x"));
                        int taRelY = int.Parse(elem.GetAttribute("y"));
                        ownerForm.mDialog.setTextareaLocation(taRelX, taRelY);
                        break;
                    case "font":
                        XmlAttributeCollection fontAttrColl = elem.Attributes;
                        foreach (XmlAttribute attr in fontAttrColl)
                        {
                            switch (attr.Name)
                            {
                                case "color": // 色の設定
                                    // FromHtml accepts HTML-style values such as #FF0000 or a
                                    // colour name such as Red.
                                    Color col = ColorTranslator.FromHtml(attr.Value);
                                    ownerForm.mDialog.setTextColor(col);
                                    break;
                                case "size": // フォントサイズの設定
                                    // Parsed as a float with the current culture, so a fractional
                                    // size such as 10.5 is accepted.
                                    ownerForm.mDialog.setTextSize(float.Parse(attr.Value));
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// テーマ設定のitemsetタグ下から1つの要素を受け取って、Spriteを生成する
        /// </summary>
        public Sprite parseItem(XmlElement itemElem)
        {
            // The same parser serves both itemset children and the items inside event tasks, so
            // both accept the same tags.
            Sprite sprite = new Sprite(ownerForm);
            int x = 0;
            int y = 0;
            int zindex = 0;
            int defaultDuration;

            // 初期値を設定
            string itemType = itemElem.GetAttribute("type");
            // setType is called only when the attribute is present, so an item without a type
            // keeps whatever the Sprite constructor set.
            if (itemType != "")
            {
                sprite.setType(itemType);
            }
            if (itemType == "message")
            {
                defaultDuration = 8000; // messageタイプの表示時間はデフォルトで 8000 msec
            }
            else
            {
                defaultDuration = -1;
            }

            string zindexStr = itemElem.GetAttribute("z-index");
            // z-index defaults to 0. It and the duration are applied only after the children are
            // parsed, so neither depends on where tags appear.
            if (zindexStr != "")
            {
                zindex = int.Parse(zindexStr);
            }

            // An explicit duration overrides the type default, so a message item with duration
            // 3000 gets 3000, and an item of any other type without one keeps -1.
            string durationStr = itemElem.GetAttribute("duration");
            int duration = defaultDuration;
            if (durationStr != "")
            {
                duration = int.Parse(durationStr);
            }

            // アイテムの子ノードのパース
            XmlNodeList itemNodeList = itemElem.ChildNodes;
            // Children are matched by name in document order, so a tag that appears twice is
            // applied twice.
            foreach (XmlElement elem in itemNodeList)
            {
                switch (elem.Name)
                {
                    case "position":
                        // position and axis share the x and y locals, but each reads its own
                        // attributes before using them, so no value carries over between them.
                        x = int.Parse(elem.GetAttribute("x"));
                        y = int.Parse(elem.GetAttribute("y"));
                        sprite.setPosition(x, y);
                        break;
                    case "axis":
                        x = int.Parse(elem.GetAttribute("x"));
                        y = int.Parse(elem.GetAttribute("y"));
                        sprite.setAxis(x, y);
                        break;
                    case "image":
                        try {
                            Image img = Image.FromFile(themeDir + "images/" + elem.InnerText);
                            sprite.setImage(img);
                        }
                        catch (Exception) {
                            MessageBox.Show("画像ファイルが見つかりません。\n" + themeDir + "images/" + elem.InnerText, "Error");
                            Application.Exit();
                        }
                        break;
                    case "sound":
                        try
                        {
                            // Sound files are resolved under the theme's sounds folder rather than
                            // images.
                            SoundPlayer player = new SoundPlayer(themeDir + "sounds/" + elem.InnerText);
                            sprite.setSound(player);
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("音声ファイルの読み込みに失敗しました。\n" + themeDir + "sounds/" + elem.InnerText, "Error");
                            Application.Exit();
                        }
                        break;
                    case "rotate":
                        string startStr = elem.GetAttribute("angle");
                        string ampStr = elem.GetAttribute("amp");
                        string stepStr = elem.GetAttribute("step");
                        string repeatStr = elem.GetAttribute("repeat");
                        string fpsStr = elem.GetAttribute("fps");
                        string periodStr = elem.GetAttribute("period");
                        string easingStr = elem.GetAttribute("easing");
                        string directionStr = elem.GetAttribute("direction");
                        // Every rotate attribute is optional. Only those given are passed to the
                        // sprite, so the rest keep the values the sprite already had.
                        if (startStr != "")
                        {
                            sprite.setAngle(float.Parse(startStr),true); // firstUpdate を強制的に true にする
                        }
                        if (ampStr != "")
                        {
                            sprite.setAmplitude(float.Parse(ampStr));
                        }
                        if (stepStr != "")
                        {
                            sprite.setStep(float.Parse(stepStr));
                        }
                        if (repeatStr != "")
                        {
                            sprite.setRepeat(int.Parse(repeatStr));
                        }
                        if (fpsStr != "")
                        {
                            sprite.setFps(double.Parse(fpsStr));
                        }
                        if (periodStr != "")
                        {
                            sprite.setPeriod(double.Parse(periodStr));
                        }
                        if (easingStr != "")
                        {
                            sprite.setEasing(easingStr);
                        }
                        if (directionStr != "")
                        {
                            sprite.setDirection(int.Parse(directionStr));
                        }
                        break;
                    case "sequence":
                        parseSequence(sprite, elem);
                        break;
                    case "text":
                        // Text goes through unescapeXMLEntity, so a literal backslash-n in the
                        // theme becomes a line break.
                        sprite.text = unescapeXMLEntity(elem.InnerText);
                        break;
                    case "remove": // 再生終了後にアイテムを削除するかどうか
                        // bool.Parse accepts True or False in any letter case; any other value
                        // throws.
                        sprite.removeOnComplete = bool.Parse(elem.GetAttribute("value"));
                        break;
                    // All ten clock tags go to parseDigitItem, which uses the tag name as the
                    // item's kind. One sprite can therefore carry several digit items, for example
                    // an hour, a colon and a minute.
                    case "year":  // YYYY形式の年を表示するデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "month": // MM形式の月を表示するデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "day": // DD形式の日を表示するデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "hour":  // hh形式の時を表示するデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "minute": // mm形式の分を表示するデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "second":  // ss形式の秒を表示するデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "suffix":  // st, nd, rd, th 形式のデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "ampm":  // AM/PM 形式のデジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "week": // day of week の デジタル時計
                        parseDigitItem(sprite, elem);
                        break;
                    case "colon":
                        parseDigitItem(sprite, elem);
                        break;
                    case "imageset":
                        // GetElementsByTagName finds image elements at any depth below imageset.
                        // Each is stored under its rel attribute, which is an empty string when
                        // the attribute is absent.
                        XmlNodeList imgElemList = elem.GetElementsByTagName("image");
                        foreach (XmlElement imgElem in imgElemList)
                        {
                            try {
                                Image img = Image.FromFile(themeDir + "images/" + imgElem.InnerText);
                                string imgRel = imgElem.GetAttribute("rel");
                                sprite.imageSet.Add(imgRel, img);
                            }
                            catch (Exception) {
                                MessageBox.Show("画像ファイルが見つかりません。\n" + themeDir + "images/" + imgElem.InnerText, "Error");
                                Application.Exit();
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            sprite.setZIndex(zindex);
            sprite.setDuration(duration);
            return sprite;
        }

        /// <summary>
        /// Builds one DigitItem from a clock tag, adds it to the sprite's digitItems and returns
        /// it. Only align, format and blink come from attributes; position and spacing come from
        /// child elements.
        /// </summary>
        public DigitItem parseDigitItem(Sprite sprite, XmlElement elem)
        {
            DigitItem digitItem = new DigitItem(sprite, elem.Name);

            string align = elem.GetAttribute("align");
            // align is passed as read, including an empty string when the attribute is absent.
            digitItem.setAlign(align);

            string formatStr = elem.GetAttribute("format");
            // format is split on spaces with empty parts dropped, so "hh  mm" gives hh and mm, and
            // a missing attribute gives an empty array.
            string[] format = formatStr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            digitItem.setFormat(format);

            string blinkStr = elem.GetAttribute("blink");
            // An absent blink means false without any parsing; any other value must be True or
            // False, or bool.Parse throws.
            digitItem.blink = blinkStr != "" && bool.Parse(blinkStr);

            XmlNodeList childList = elem.ChildNodes;
            foreach (XmlElement childElem in childList)
            {
                // x and y are reset for each child, so a position tag never inherits values from
                // an earlier one.
                int x = 0, y = 0;
                string hv, vv;
                switch (childElem.Name)
                {
                    case "position":
                        x = int.Parse(childElem.GetAttribute("x"));
                        y = int.Parse(childElem.GetAttribute("y"));
                        digitItem.setPosition(x, y);
                        break;
                    case "spacing":
                        hv = childElem.GetAttribute("horizontal");
                        vv = childElem.GetAttribute("vertical");
                        // Either spacing attribute may be omitted, leaving that spacing as the
                        // DigitItem already had it.
                        if (hv != "")
                        {
                            digitItem.hSpace = int.Parse(hv);
                        }
                        if (vv != "")
                        {
                            digitItem.vSpace = int.Parse(vv);
                        }
                        break;
                    default:
                        break;
                }
            }

            sprite.digitItems.Add(digitItem);
           
            return digitItem;
        }

        /// <summary>
        /// Turns a sequence element into the sprite's frame list, one entry per frame, and sets the
        /// sprite's frame rate and optional repeat count. The list is built locally and assigned at
        /// the end, replacing any earlier sequence on the sprite.
        /// </summary>
        public void parseSequence(Sprite sprite, XmlElement elem)
        {
            XmlNodeList nodeList = elem.ChildNodes;
            List<FrameEvent> frameSequence = new List<FrameEvent>();

            string fpsStr = elem.GetAttribute("fps");
            // fps is required: an absent attribute yields an empty string, which double.Parse
            // rejects with an exception.
            sprite.setFps(double.Parse(fpsStr));

            string repeatStr = elem.GetAttribute("repeat");
            // Without a repeat attribute the sprite keeps its current repeat value.
            if (repeatStr != "")
            {
                sprite.repeat = int.Parse(repeatStr);
            }

            Dictionary<string, Image> imgCache = new Dictionary<string, Image>();

            foreach(XmlElement item in nodeList) {
                FrameEvent ev = new FrameEvent();
                switch (item.Name)
                {
                    case "image":
                        ev.setType("image");
                        Image img = null;
                        try {
                            if (imgCache.ContainsKey(item.InnerText)) {
                                img = imgCache[item.InnerText];
                            } else {
                                img = Image.FromFile(themeDir + "images/" + item.InnerText);
                            }
                            ev.setImage(img);
                        }
                        catch (Exception) {
                            MessageBox.Show("画像ファイルが見つかりません。\n" + themeDir + "images/" + item.InnerText, "Error");
                            Application.Exit();
                        }
                        frameSequence.Add(ev);
                        break;
                    // blank and sleep add the same FrameEvent object as many times as their number
                    // says, so blank 3 makes three consecutive frames sharing one event. A value
                    // of zero adds nothing, and a non-number throws.
                    case "blank":
                        ev.setType("blank");
                        int blankLen = int.Parse(item.InnerText);
                        for (int i = 0; i < blankLen; ++i) {
                            frameSequence.Add(ev);
                        }
                        break;
                    case "sleep":
                        ev.setType("sleep");
                        int sleepLen = int.Parse(item.InnerText);
                        for (int i = 0; i < sleepLen; ++i) {
                            frameSequence.Add(ev);
                        }
                        break;
                    default:
                        break;
                }
            }
            sprite.frameSequence = frameSequence;
        }

        /// <summary>
        /// Builds one EventSchedule from an eventset child: an optional probability and time
        /// conditions from schedule, then one EventTask per taskset child, each holding the sprites
        /// parsed from that task's children.
        /// </summary>
        public void parseEvent(XmlElement itemElem)
        {
            // schedule and taskset are searched at any depth under the event, and the first of
            // each is used; both must exist.
            XmlElement scheduleElem = (XmlElement)itemElem.GetElementsByTagName("schedule").Item(0);

            EventSchedule eventSchedule = new EventSchedule(ownerForm);

            // prob is set only when the attribute exists; otherwise the EventSchedule keeps its
            // own value.
            if (scheduleElem.HasAttribute("prob")) {
                eventSchedule.prob = double.Parse(scheduleElem.GetAttribute("prob"));
            }

            XmlNodeList timeElem = scheduleElem.ChildNodes;
            foreach (XmlElement elem in timeElem)
            {
                switch (elem.Name)
                {
                    case "year":
                        // Conditions are stored as the raw element text and are not interpreted
                        // here. Conditions that are absent keep the EventSchedule's existing
                        // values.
                        eventSchedule.yearCond = elem.InnerText;
                        break;
                    case "month":
                        eventSchedule.monthCond = elem.InnerText;
                        break;
                    case "day":
                        eventSchedule.dayCond = elem.InnerText;
                        break;
                    case "week":
                        eventSchedule.weekCond = elem.InnerText;
                        break;
                    case "hour":
                        eventSchedule.hourCond = elem.InnerText;
                        break;
                    case "minute":
                        eventSchedule.minuteCond = elem.InnerText;
                        break;
                    case "second":
                        eventSchedule.secondCond = elem.InnerText;
                        break;
                    default:
                        break;
                }
            }

            XmlElement taskset = (XmlElement)itemElem.GetElementsByTagName("taskset").Item(0);
            XmlNodeList tasknodes = taskset.ChildNodes;
            foreach (XmlElement task in tasknodes)
            {
                EventTask eventTask = new EventTask();
                // Each child of a task is parsed with parseItem, so event items accept the same
                // tags and duration defaults as itemset items and resolve files against the same
                // themeDir.
                foreach (XmlElement eventItem in task.ChildNodes)
                {
                    Sprite sprite = parseItem(eventItem);
                    eventTask.itemList.Add(sprite);
                }
                eventTask.itemList.Sort(); // z-indexの小さい順に表示されるようにソート
                eventSchedule.taskList.Add(eventTask);
            }
            ownerForm.eventList.Add(eventSchedule);
        }

        /// <summary>
        /// Only the two-character sequence backslash-n is converted into a newline, so the text
        /// a\nb becomes two lines. No other escape is handled.
        /// </summary>
        private string unescapeXMLEntity(string str)
        {
            str = str.Replace("\\n", "\n");
            return str;
        }

        /// <summary>
        /// LINQ orderby is a stable sort, so sprites with equal z-index keep their itemset order.
        /// For example, z-index 2, 0, 2 for A, B, C gives B, A, C. A new list is returned and the
        /// input is left unchanged.
        /// </summary>
        public List<Sprite> sortSprites(List<Sprite> list)
        {
            return (from val in list orderby val.zIndex ascending select val).ToList();
        }
   }
}
