namespace TradeAssistant.Core;

/// <summary>Одна позиция из ответа производителя для безопасного предзаполнения упаковки.</summary>
/// <param name="MessageId">Входящее письмо.</param>
/// <param name="OrderId">Связанный заказ.</param>
/// <param name="Original">Исходный фрагмент текста.</param>
/// <param name="Length">Длина.</param>
/// <param name="Width">Ширина.</param>
/// <param name="Height">Высота.</param>
/// <param name="Unit">Единица измерения.</param>
/// <param name="Net">Чистый вес, если указан.</param>
/// <param name="Gross">Брутто-вес, если указан.</param>
/// <param name="Estimated">Признак неуверенного распознавания для обязательной проверки.</param>
/// <param name="Questions">Следующие вопросы при неоднозначном ответе.</param>
public sealed record ManufacturerPackingCandidate(string MessageId, string OrderId, string Original, decimal? Length, decimal? Width, decimal? Height, string Unit, decimal? Net, decimal? Gross, bool Estimated, string[] Questions);
