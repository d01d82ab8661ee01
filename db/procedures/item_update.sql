UPDATE item SET name = @name WHERE id = @id;
