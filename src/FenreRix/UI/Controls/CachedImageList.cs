using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenreRix.Engine.Shared;

namespace FenreRix.UI.Controls
{
    /// <summary>
    /// Дополнительный класс, надстройка над обычным. Если вы добавляете в целевой imageList одно и то же изображение с разным индексом, это вызывает много проблем при проверках или при увеличении колличества элементов и уменьшении их высоты.
    /// Для этих целей служит этот класс. Если вы попытаетесь добавить изображение, аналогичное уже имеющемуся - вернется существующий индекс. Изображение не будет задублировано.
    /// Чтобы использовать кэш необходимо добавлять все изображения библиотеки через методы этого класса.
    /// </summary>
    public class CachedImageList
    {
        /// <summary>
        /// Словарь, ключ - строка, по которой ведется доступ к изображению. Значение - индекс в целевом imageList
        /// </summary>
        private Dictionary<string, int> _key2Index = new Dictionary<string, int>();
        /// <summary>
        /// Словарь ассоциирует внутреннее изображение с индеком в целевом imageList
        /// </summary>
        private Dictionary<string, int> _icon2Index = new Dictionary<string, int>();
        /// <summary>
        /// Целевой imageList
        /// </summary>
        public ImageList ImageList { get; protected set; }
        /// <summary>
        /// Инициализирует объект для работы со списком изображений
        /// </summary>
        /// <param name="imageList">Список изображений, который будет использован в качестве целевого imageList. 
        /// Этот список будет очищен во время инициализации. Если список будет наполнен не предназначенным для него изображением, - весь кэш объекта будет недействителен.</param>
        public virtual void Initialize(ImageList imageList)
        {
            // The list is not cleared here, only the lookups are. Images already in the list stay,
            // and their indexes are unknown to the cache.
            ImageList = imageList;
            ClearInternalCollections();
        }
        /// <summary>
        /// Добавляет в целевой imageList изображение
        /// </summary>
        /// <param name="key">Ключ, по которому можно будет получить изображение</param>
        /// <param name="icon">Иконка, которая будет добавлена в imageList</param>
        public void Add(string key, Icon icon)
        {
            // Icon and Bitmap inputs are converted to CustomIcon so that all three overloads share
            // one duplicate check.
            Add(key, new CustomIcon().FromIcon(icon));
        }
        /// <summary>
        /// Добавляет в целевой imageList изображение
        /// </summary>
        /// <param name="key">Ключ, по которому можно будет получить изображение</param>
        /// <param name="bmp">Изображение, которое будет добавлено в imageList</param>
        public void Add(string key, Bitmap bmp)
        {
            Add(key, new CustomIcon().FromBitmap(bmp));
        }
        /// <summary>
        /// Добавляет в целевой imageList изображение
        /// </summary>
        /// <param name="key">Ключ, по которому можно будет получить изображение</param>
        /// <param name="icon">Иконка, которая будет добавлена в imageList</param>
        public void Add(string key, CustomIcon icon)
        {
            // An existing key is remapped to the new image rather than rejected. The old image
            // stays in the list.
            AddReplace(key, icon, -1);
        }
        /// <summary>
        /// Заменяет в целевом imageList иконку, соответствующую ключу key
        /// </summary>
        /// <param name="key">Ключ, по которому был добавлен объект в библиотеку объекта</param>
        /// <param name="icon">Иконка, которая заменит собой текущее изображение</param>
        public void Replace(string key, CustomIcon icon)
        {
            int prevIndex;
            // The previous index is looked up but AddReplace does not use it. The old image is
            // left in place and the key is pointed at the new one.
            AddReplace(key, icon, _key2Index.TryGetValue(key, out prevIndex) ? prevIndex : -1);
        }
        /// <summary>
        /// Возвращает индекс изображения в разделенном imageList
        /// </summary>
        /// <param name="key">Ключ, по которому обращались библиотеке изображений</param>
        /// <returns>Индекс, если он существует, иначе -1</returns>
        public int GetImageIndex(string key)
        {
            int index;
            return _key2Index.TryGetValue(key, out index) ? index : -1;
        }
        /// <summary>
        /// Возвращает ключ изображения в кэше
        /// </summary>
        /// <param name="index">Индекс в разделенном imageList</param>
        /// <returns>Ключ, если он существует, иначе null</returns>
        public string GetImageKey(int index)
        {
            // This is a linear scan. When several keys share an index, the first one found is
            // returned; with no match it returns null.
            return _key2Index.Where(x => x.Value == index).Select(x=> x.Key).FirstOrDefault();
        }
        /// <summary>
        /// Очищает imageList и вычищает все ссылки на него
        /// </summary>
        public void Clear()
        {
            // The list is emptied before the lookups, so that no key can point past the end of the
            // list.
            ImageList.Images.Clear();
            ClearInternalCollections();
        }
        /// <summary>
        /// Добавляет или заменяет изображение по ключу key
        /// </summary>
        private void AddReplace(string key, CustomIcon icon, int prevIndex)
        {
            int iconIndex;
            // A known image reuses its index and nothing is added to the list.
            if (_icon2Index.TryGetValue(icon.ToBase64String(), out iconIndex))
            {
                _key2Index[key] = iconIndex;
            }
            else
            {
                ImageList.Images.Add(icon.ToIcon());
                // Images.Add appends, so the new image sits at Count - 1. For example, with 4
                // images already present the new index is 4.
                _key2Index[key] = ImageList.Images.Count - 1;
                _icon2Index[icon.ToBase64String()] = _key2Index[key];
            }
        }
        /// <summary>
        /// Очищает внутренние связки индексов (не надо удалять вместе с целевым imageList, потому что по умолчанию список всегда очищается вместе с его использованием)
        /// </summary>
        private void ClearInternalCollections()
        {
            _key2Index.Clear();
            _icon2Index.Clear();
        }
    }
}
