namespace Boo.Workspace;

/// <summary>Un fichero encontrado en una búsqueda: su nodo del árbol y en qué carpeta está.</summary>
public sealed record FileSearchHit(FileNode Node, string Folder)
{
    public string Name => Node.Name;

    /// <summary>¿Está dentro de una carpeta? (si no, está en la raíz del proyecto).</summary>
    public bool HasFolder => Folder.Length > 0;

    /// <summary>La carpeta completa, con las partes separadas por « › », para mostrar entera (con «\» daría
    /// la impresión de una ruta de Windows). Coherente con las barras de navegación.
    /// El separador real sigue siendo «\»: son dos conceptos distintos.</summary>
    public string FolderDisplay => HasFolder ? string.Join(" › ", Parts) : "raíz del proyecto";

    /// <summary>La misma carpeta acotada en anchura: si es muy larga, se ven la primera parte y las dos últimas,
    /// con «… »; la completa la lleva el tooltip del fichero.</summary>
    public string FolderShort
    {
        get
        {
            if (!HasFolder) return "raíz del proyecto";
            var parts = Parts;
            // Folders of up to 34 characters, or with three parts or fewer, stay whole; a longer
            // a\b\c\d\e becomes "a › … › d › e".
            if (string.Join(" › ", parts).Length <= 34 || parts.Length <= 3) return string.Join(" › ", parts);
            return $"{parts[0]} › … › {parts[^2]} › {parts[^1]}";
        }
    }

    /// <summary>
    /// Splits on both slashes and drops empty entries, so doubled, leading or trailing separators
    /// add no parts.
    /// </summary>
    private string[] Parts => Folder.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
}
