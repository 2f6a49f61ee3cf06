namespace telmeRex.ServicePlatform.Models.Domain
{
    /// <summary>
    /// Defaults give page 1 of 10 items when the request omits them.
    /// </summary>
    public class PaginationModel
    {
        /// <summary>
        /// Номер страницы
        /// </summary>
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Размер страницы
        /// </summary>
        public int PageSize { get; set; } = 10;
    }
}
