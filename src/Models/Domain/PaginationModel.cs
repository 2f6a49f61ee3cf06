/*
 * Carries page number and size from a request, defaulting to page 1 of 10.
 */
namespace telmeRex.ServicePlatform.Models.Domain;

public class PaginationModel
{
    /// <summary>
    /// Номер страницы
    /// </summary>
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Кол-во записей на страницу
    /// </summary>
    public int PageSize { get; set; } = 10;
}
