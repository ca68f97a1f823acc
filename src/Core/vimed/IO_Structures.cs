namespace vimed {

    /// <summary>
    /// Тип сериализации массива элементов
    /// </summary>
    enum MeshSerializeFlags {
        /// <summary>
        /// Values run from 0 to 3 in this order, so reordering changes them.
        /// </summary>
        None, Byte, Short, Int32
    }

    /// <summary>
    /// Структура для хранения данных треугольника в формате импорта
    /// </summary>
    public struct UTriangle {
        public int materialIndex;
        public int[] Indexes; //verts, texcoords, normals
    }
}
